// Stand-in for the maker's CommonLib, which no registry serves: only the logger interface that Update2VersionBase calls.
namespace CommonLib
{
    public interface ISimpleLogger
    {
        void Log(string message);
    }
}
