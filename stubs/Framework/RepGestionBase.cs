// Stand-in for the maker's RepGestionBase library: the business context the host hands to
// every job (site number, user parameters, licence, cache, database access), its progress
// and cancellation, the caches, and the replicator client. The replicator is a server that is
// not here: its stand-in writes the row into the table itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Npgsql;
using Parametre;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace RepGestionBase
{
    public class ProgressTraitment
    {
        public CancellationToken CancellationToken;

        public ProgressTraitment(CancellationToken cancellationToken = default(CancellationToken))
        {
            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// Waits, and throws OperationCanceledException as soon as the job is cancelled.
        /// </summary>
        public void CancelableSleep(int milliseconds)
        {
            if (milliseconds > 0)
                CancellationToken.WaitHandle.WaitOne(milliseconds);
            CancellationToken.ThrowIfCancellationRequested();
        }
    }

    public class ContexteMetier
    {
        public ProgressTraitment ProgressTraitment = new ProgressTraitment();
        /// <summary>The site number.</summary>
        public int NUR;
        public UserParams UserParams = CurrentUser.Params;
        public global::IOLicence.Licence IOLicence = new global::IOLicence.Licence();
        public UCacheStore CacheStore = new UCacheStore();

        private sealed class Scope : IDisposable
        {
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Tells the log what is being done; the scope ends with the step.
        /// </summary>
        public IDisposable Doing(string format, params object[] args)
        {
            Console.Error.WriteLine(LoadResources.LoadPack.Translate(format, args) + "...");
            return new Scope();
        }

        public void SQLReader(string sql, Action<SQLReaderResult> action)
        {
            SQLReaderResult result = SQLReaderResult.Select(sql);
            Read(ref result, action);
        }

        /// <summary>
        /// Reads every row of an executed query, then closes it.
        /// </summary>
        public void Read(ref SQLReaderResult result, Action<SQLReaderResult> action)
        {
            try
            {
                while (result.DataReader.Read())
                {
                    ProgressTraitment.CancellationToken.ThrowIfCancellationRequested();
                    action(result);
                }
            }
            finally
            {
                result.Dispose();
                result = null;
            }
        }

        /// <summary>
        /// Replicator stand-in: inserts the row, computing each AutoCode as the next number for
        /// the same key values, and returns the magic fields with their values.
        /// </summary>
        public NoReturns SendToReplicateur(InsInsertMagic insert, RepPriorities priority, JobTypes job, object tag, bool asynchrone)
        {
            NoReturns returns = new NoReturns();
            using (NpgsqlConnection connection = LienSGBDM.SGBDM.ListeConnexions.Ouvrir())
            using (NpgsqlCommand command = new NpgsqlCommand("", connection))
            {
                List<string> columns = new List<string>();
                List<string> values = new List<string>();
                Dictionary<string, AutoCode> autos = insert.Autos.OfType<AutoCode>().ToDictionary(a => a.Field);
                AutoCode auto;
                foreach (Field field in insert.Fields)
                {
                    columns.Add(field.Name);
                    if (!autos.TryGetValue(field.Name, out auto))
                    {
                        values.Add("@" + field.Name);
                        command.Parameters.AddWithValue(field.Name, field.Valeur ?? DBNull.Value);
                        continue;
                    }
                    values.Add(string.Format("(SELECT COALESCE(MAX({0}), 0) + 1 FROM {1} WHERE {2} = @{2} AND {3} = @{3})", auto.Field, insert.Table, auto.Key1, auto.Key2));
                }
                command.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2}) RETURNING *",
                    insert.Table, string.Join(", ", columns), string.Join(", ", values));
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    foreach (MagicField magic in insert.Fields.OfType<MagicField>())
                    {
                        magic.Valeur = (autos.TryGetValue(magic.Name, out auto) ? auto.Prefix : "") + reader[magic.Name];
                        returns.ListMagic.Add(magic);
                    }
                }
            }
            return returns;
        }
    }

    public class UCacheStore
    {
        private Dictionary<System.Reflection.MethodInfo, object> _Caches = new Dictionary<System.Reflection.MethodInfo, object>();

        /// <summary>
        /// One cache per factory, created on first use and kept.
        /// </summary>
        public UCache<K, V> GetOrCreate<K, V>(Func<UCache<K, V>> factory)
        {
            lock (_Caches)
            {
                object cache;
                if (!_Caches.TryGetValue(factory.Method, out cache))
                {
                    cache = factory();
                    _Caches.Add(factory.Method, cache);
                }
                return (UCache<K, V>)cache;
            }
        }
    }

    public abstract class UCache<K, V>
    {
        private Dictionary<K, V> _Values = new Dictionary<K, V>();

        protected abstract V Load(ContexteMetier ctx, K key);

        /// <summary>
        /// Loads a key's value once, then serves it from the cache.
        /// </summary>
        public V Fetch(ContexteMetier ctx, K key)
        {
            lock (_Values)
            {
                V value;
                if (!_Values.TryGetValue(key, out value))
                {
                    value = Load(ctx, key);
                    _Values.Add(key, value);
                }
                return value;
            }
        }
    }

    /// <summary>
    /// A named cache filled by a loader; the tables it reads are named so that a change to them
    /// can clear it (nothing here changes them behind the program's back).
    /// </summary>
    public class USingleCache<K, V> : UCache<K, V>
    {
        public string Name;
        public string[] Tables;
        private Func<ContexteMetier, K, V> _Loader;

        public USingleCache(string name, Func<ContexteMetier, K, V> loader, params string[] tables)
        {
            Name = name;
            _Loader = loader;
            Tables = tables;
        }

        protected override V Load(ContexteMetier ctx, K key)
        {
            return _Loader(ctx, key);
        }
    }
}

namespace RepGestionBase.Replication
{
    public enum RepPriorities
    {
        InvokeApp
    }

    public enum JobTypes
    {
        CurrentJob
    }

    public class Field
    {
        public string Name;
        public object Valeur;

        public Field(string name, object valeur)
        {
            Name = name;
            Valeur = valeur;
        }
    }

    /// <summary>
    /// A field whose value the replicator computes and sends back.
    /// </summary>
    public class MagicField : Field
    {
        public MagicField(string name) : base(name, null)
        {
        }
    }

    public abstract class AutoCalCul
    {
    }

    /// <summary>
    /// Field takes the next number among the rows that share the values of Key1 and Key2.
    /// </summary>
    public class AutoCode : AutoCalCul
    {
        public string Field, Key1, Key2, Prefix;

        public AutoCode(string field, string key1, string key2, string prefix)
        {
            Field = field;
            Key1 = key1;
            Key2 = key2;
            Prefix = prefix;
        }
    }

    public class InsInsertMagic
    {
        public string Table;
        public Field[] Fields;
        public AutoCalCul[] Autos;

        public InsInsertMagic(string table, Field[] fields, AutoCalCul[] autos)
        {
            Table = table;
            Fields = fields;
            Autos = autos;
        }
    }

    public class NoReturns
    {
        public List<MagicField> ListMagic = new List<MagicField>();
    }
}
