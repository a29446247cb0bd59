/*
 * Runs each registered update whose version is not yet recorded, in list order, and saves a record
 * for each success. Migrate asks the subclass for the stored records and filters Versions against
 * them. For each pending update it creates a T record, calls Update and saves the record with the
 * collected notes. Update calls the subclass hooks in a fixed order: PrepareUpdate, the command
 * batch, the type batch, then the update's own free-form step. The first failure stops the run and
 * is rethrown, wrapped with the version string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using CommonLib;
namespace Update2VersionBase
{
    public abstract class MigratorBase<T> : IMigrator<T> where T : class, IVersionsHolder, new()
    {
        private readonly ISimpleLogger migratorLog;

        private List<IUpdate> _versions;
        public List<IUpdate> Versions
        {
            get
            {
                return _versions;
            }
            private set
            {
                _versions = value;
            }
        }
        protected MigratorBase(ISimpleLogger Loger)
        {
            Versions = new List<IUpdate>();
            migratorLog = Loger;
        }
        /// <summary>
        /// Returns records of updates already applied; only their Version strings are used.
        /// </summary>
        protected abstract IEnumerable<T> getPassedUpdates(Object context);
        
        protected abstract void UpdateDBByTypesBatch(ICommentable log, IEnumerable<Type> types);
        
        protected abstract void ExecuteDBCommandsBatch(ICommentable log, List<string> commands);

        public event Action<string> OnBackup;

        public event Action<long> OnStart;

        public event Action OnOneDone;

        public event Action OnFinish;

        protected abstract void PrepareUpdate(Object context);

        /// <summary>
        /// Can be called directly to apply one update without checking or saving a record; the
        /// notes after each stage show how far it got before an exception.
        /// </summary>
        public void Update(Object context, IUpdate version)
        {
            PrepareUpdate(context);
            List<string> commands = new List<string>();
            commands.AddRange(version.GetDBCommands4Update());
            ExecuteDBCommandsBatch(version, commands);
            version.Comments.AppendLine("Done commands");
            UpdateDBByTypesBatch(version, version.GetDBTypes4Update());
            version.Comments.AppendLine("Done types update");
            version.FreeStyleUpdate();
            version.Comments.AppendLine("FreeStyleUpdate is done");
        }

        public void Migrate(Object context)
        {
            List<string> passed = new List<string>();
            foreach (T item in getPassedUpdates(context))
            {
                passed.Add(item.Version);
            }
            List<IUpdate> updates2run = new List<IUpdate>();

            // Keeps the order of Versions; for example, with Versions A, B and C and only A
            // recorded, B then C run and OnStart receives 2.
            foreach (IUpdate update in Versions)
            {
                if (!passed.Contains(update.Version))
                {
                    updates2run.Add(update);
                }
            }
            // With nothing pending, no event fires, not even OnFinish.
            if (updates2run.Count == 0) return;
            if (OnStart != null) OnStart(updates2run.Count);
            try
            {
                foreach (IUpdate item in updates2run)
                {
                    StringBuilder log = new StringBuilder();
                    // The record is built before the run so the catch can name the version.
                    T helperVersion = new T()
                    {
                        Version = item.Version,
                        UpdateType = item.UpdateType
                    };
                    log.AppendLine(String.Format("----------Start {0}-----------------", item.Version));
                    if (OnBackup != null) OnBackup(item.Version);
                    try
                    {


                        Update(context, item);
                        log.AppendLine(item.Comments.ToString());
                        log.AppendLine(String.Format("-------------End {0}----------------", item.Version));
                        helperVersion.Comments = log.ToString();
                        helperVersion.Save();
                    }
                    catch (Exception e)
                    {
                        log.AppendLine(e.Message);
                        log.AppendLine(item.Comments.ToString());
                        log.AppendLine(String.Format("-------------End {0}----------------", item.Version));
                        // Rethrowing aborts the remaining updates; the failed one is not saved and
                        // OnOneDone is skipped.
                        throw new Exception(helperVersion.Version, e);
                    }
                    finally
                    {
                        // Runs on both success and failure, so the logger receives the section
                        // either way.
                        migratorLog.Log(log.ToString());
                    }

                    if (OnOneDone != null) OnOneDone();
                }
            }
            finally
            {
                // Fires even when an update threw, as the wrapped exception leaves the loop.
                if (OnFinish != null) OnFinish();
            }
        }
    }

}
