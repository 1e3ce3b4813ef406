/*
 * Declares notification hooks for transfer start and end, loading, and dataset changes.
 */
using TorraNix.MibeBex.ClientSession.Screen;

namespace TorraNix.MibeBex.ClientSession
{
    public interface FileCallbacks
    {
        void TransferStart();
        void TransferEnd();
        void LoadStart();
        void LoadFinished();
        void DatasetChanged();
    }
}
