// Stand-in for the Windows Update Agent interop (WUApiLib): the types the agent names. The agent
// gets an UpdateSession through COM activation, which has no server here, so nothing implements
// them.
using System.Collections;

namespace WUApiLib
{
    public enum UpdateType
    {
        utSoftware = 1,
        utDriver = 2
    }

    public interface UpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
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
    }

    public interface IUpdate
    {
        string Title { get; }
        UpdateType Type { get; }
        string MsrcSeverity { get; }
        bool IsMandatory { get; }
    }
}
