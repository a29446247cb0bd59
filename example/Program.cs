/*
 * Runs schema migrations against a SQLite file named on the command line, then rewrites a report
 * definition's field list from the migrated Product table. SqliteMigrator registers two updates in
 * order. The first creates a table from the Product type's properties, and the second inserts seed
 * rows into that table, so it depends on the first. The static Connection is shared by the
 * migrator and VersionRecord.Save. It is set from the migration context when passed versions are
 * first read, and every statement the migrator or a saved record runs goes through it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonLib;
using Microsoft.Data.Sqlite;
using Update2VersionBase;

namespace Example
{
    /// <summary>
    /// One row of the Versions table; when the migrator reads rows back, only Version is filled,
    /// and that is enough to tell which updates have already run.
    /// </summary>
    public class VersionRecord : IVersionsHolder
    {
        public string Version { get; set; }
        public string Comments { get; set; }
        public int UpdateType { get; set; }

        /// <summary>
        /// Inserts through the shared static Connection with bound parameters, so it works only
        /// after PrepareUpdate has set that connection.
        /// </summary>
        public void Save()
        {
            SqliteCommand cmd = SqliteMigrator.Connection.CreateCommand();
            cmd.CommandText = "INSERT INTO Versions (Version, Comments, UpdateType) VALUES ($version, $comments, $type)";
            cmd.Parameters.AddWithValue("$version", Version);
            cmd.Parameters.AddWithValue("$comments", Comments);
            cmd.Parameters.AddWithValue("$type", UpdateType);
            cmd.ExecuteNonQuery();
        }
    }

    public class SqliteMigrator : MigratorBase<VersionRecord>
    {
        /// <summary>
        /// Set by PrepareUpdate from the context passed to Migrate, and null until then.
        /// </summary>
        public static SqliteConnection Connection;

        public SqliteMigrator(ISimpleLogger logger) : base(logger)
        {
            // Registration order is run order: V2 inserts into the Product table that V1 creates.
            Versions.Add(new V1_Products());
            Versions.Add(new V2_SeedProducts());
        }

        /// <summary>
        /// Because the body contains yield return, none of it runs until the result is enumerated,
        /// including the connection setup and the table creation. PrepareUpdate is called here so
        /// the connection is set before the query. The Versions table is created on first use, so
        /// an empty database reports no passed versions instead of failing.
        /// </summary>
        protected override IEnumerable<VersionRecord> getPassedUpdates(Object context)
        {
            PrepareUpdate(context);
            Execute("CREATE TABLE IF NOT EXISTS Versions (Version TEXT, Comments TEXT, UpdateType INTEGER)");
            SqliteCommand cmd = Connection.CreateCommand();
            cmd.CommandText = "SELECT Version FROM Versions";
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read()) yield return new VersionRecord { Version = reader.GetString(0) };
            }
        }

        protected override void PrepareUpdate(Object context)
        {
            Connection = (SqliteConnection)context;
        }

        /// <summary>
        /// Each command is appended to the update's log only after it executes, so a failing
        /// command stops the batch without being logged.
        /// </summary>
        protected override void ExecuteDBCommandsBatch(ICommentable log, List<string> commands)
        {
            foreach (string command in commands)
            {
                Execute(command);
                log.Comments.AppendLine(command);
            }
        }

        protected override void UpdateDBByTypesBatch(ICommentable log, IEnumerable<Type> types)
        {
            foreach (Type type in types)
            {
                // Creates a table named after the type with one untyped column per public
                // property; for Product the columns are Id, Name and Price.
                Execute(String.Format("CREATE TABLE {0} ({1})", type.Name, String.Join(", ", type.GetProperties().Select(p => p.Name))));
                log.Comments.AppendLine("Created table " + type.Name);
            }
        }

        private static void Execute(string sql)
        {
            SqliteCommand cmd = Connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    public class ConsoleLogger : ISimpleLogger
    {
        public void Log(string message)
        {
            Console.WriteLine(message);
        }
    }

    public class Product
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double Price { get; set; }
    }

    public class V1_Products : Update
    {
        public override IEnumerable<Type> GetDBTypes4Update()
        {
            return new[] { typeof(Product) };
        }
    }

    public class V2_SeedProducts : Update
    {
        public override IEnumerable<string> GetDBCommands4Update()
        {
            return new[] { "INSERT INTO Product (Id, Name, Price) VALUES (1, 'Tea', 2.5)", "INSERT INTO Product (Id, Name, Price) VALUES (2, 'Coffee', 3.0)" };
        }

        public override void FreeStyleUpdate()
        {
            comments.AppendLine("Seeded 2 products");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is the database file path and args[1] is the report file whose field list
            // gets rewritten.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + args[0]))
            {
                connection.Open();
                SqliteMigrator migrator = new SqliteMigrator(new ConsoleLogger());
                migrator.OnStart += count => Console.WriteLine("Updates to run: " + count);
                migrator.OnBackup += version => Console.WriteLine("Backup before " + version);
                migrator.OnOneDone += () => Console.WriteLine("Update done");
                migrator.OnFinish += () => Console.WriteLine("Migration finished");
                // The open connection is the migration context; SqliteMigrator casts it back to
                // SqliteConnection.
                migrator.Migrate(connection);

                SqliteCommand cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT * FROM Product";
                DataTable dt = new DataTable();
                // Loading the reader gives dt one column per Product column, and UpdateReport
                // turns each column into a report field.
                using (SqliteDataReader reader = cmd.ExecuteReader()) dt.Load(reader);
                ReportsUpdate.UpdateReport(dt, args[1]);
                Console.WriteLine("Report fields: " + String.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName + " " + c.DataType.Name)));
            }
        }
    }
}
