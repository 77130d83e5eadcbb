/*
 * Storage contract for loading, saving and clearing one JobProgress.
 */
using QuariRel.Core.Jobs;

namespace QuariRel.Core.Storage
{
    public interface IJobJournal
    {
        JobProgress Load();
        void Save(JobProgress progress);
        void Clear();
    }
}
