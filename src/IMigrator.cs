/*
 * A migrator holds updates and raises progress events while Migrate runs them against an untyped
 * context; each update supplies its version, commands, types and a free-form step, and collects
 * notes through ICommentable.
 */
using System;
using System.Collections.Generic;

namespace Update2VersionBase
{
    public interface IMigrator<T> where T:class, IVersionsHolder, new()
    {
        List<IUpdate> Versions { get; }
        event Action<String> OnBackup;
        event Action<long> OnStart;
        event Action OnOneDone;
        event Action OnFinish;

        void Migrate(Object Context);
    }

    public interface IUpdate: ICommentable
    {
        string Version { get;}

        int UpdateType {get; set; }

        IEnumerable<String> GetDBCommands4Update();
        IEnumerable<Type> GetDBTypes4Update();

        void FreeStyleUpdate();
    }

}
