/*
 * Describes a record of one applied update that can store itself through Save.
 */
namespace Update2VersionBase
{
    public interface IVersionsHolder
    {
        string Version { get; set; }

        string Comments { get; set; }

        int UpdateType { get; set; }

        void Save();
    }
}
