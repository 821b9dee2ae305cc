// Stand-in for the Windows Update Agent's COM interop (WUApiLib), so that IxleFen builds off
// Windows. It holds only the members that src/MainWindow.xaml.cs uses and does nothing: the
// Windows Update Agent runs only on Windows, where the project uses the real type library.
using System.Collections;

namespace WUApiLib
{
    public interface UpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
        UpdateDownloader CreateUpdateDownloader();
        IUpdateInstaller CreateUpdateInstaller();
    }

    public interface IUpdateSearcher
    {
        ISearchResult Search(string criteria);
    }

    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
    }

    public interface UpdateCollection : IEnumerable
    {
        int Count { get; }
        void Add(IUpdate value);
    }

    public interface IUpdate
    {
        bool IsHidden { get; }
        bool IsDownloaded { get; }
    }

    public interface UpdateDownloader
    {
        UpdateCollection Updates { get; set; }
        void Download();
    }

    public interface IUpdateInstaller
    {
        UpdateCollection Updates { get; set; }
        IInstallationResult Install();
    }

    public interface IInstallationResult
    {
        IUpdateInstallationResult GetUpdateResult(int updateIndex);
    }

    public interface IUpdateInstallationResult
    {
        int HResult { get; }
    }
}
