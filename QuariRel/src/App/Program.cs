/*
 * STAThread gives Windows Forms the apartment it needs, and whatever Entry.Run returns becomes the
 * process exit code.
 */
using System;

namespace QuariRel.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args) => Entry.Run(args);
}
