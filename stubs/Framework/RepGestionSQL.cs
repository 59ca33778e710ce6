// Stand-in for the maker's database libraries (RepGestionSQL, LienSGBDM): the PostgreSQL
// access that the printing and rights code uses, over Npgsql. The database is one setting,
// the environment variable REPGESTION_DB holding an Npgsql connection string.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Npgsql;
using RepGestionBase;

namespace LienSGBDM
{
    public class ListeConnexions
    {
        public string ConnectionString;

        public ListeConnexions(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public NpgsqlConnection Ouvrir()
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }
    }

    public static class SGBDM
    {
        public static ListeConnexions ListeConnexions = new ListeConnexions(Environment.GetEnvironmentVariable("REPGESTION_DB")
            ?? "Host=localhost;Port=5432;Database=repgestion;Username=repgestion;Password=repgestion");
    }
}

namespace RepGestionSQL
{
    using LienSGBDM;

    /// <summary>
    /// An executed query: its data reader, and the connection it owns when it was opened for it.
    /// </summary>
    public class SQLReaderResult : IDisposable
    {
        public DbDataReader DataReader;
        private NpgsqlConnection _Connection;

        public SQLReaderResult(DbDataReader reader, NpgsqlConnection ownedConnection = null)
        {
            DataReader = reader;
            _Connection = ownedConnection;
        }

        public static SQLReaderResult Select(string sql)
        {
            NpgsqlConnection connection = SGBDM.ListeConnexions.Ouvrir();
            return new SQLReaderResult(new NpgsqlCommand(sql, connection).ExecuteReader(), connection);
        }

        public void Dispose()
        {
            DataReader.Dispose();
            if (_Connection != null)
                _Connection.Dispose();
        }
    }

    /// <summary>
    /// Opens a connection and hands it to RawTraitement (Execute(ProgressTraitment)), or runs its
    /// query on a connection already open and hands the result to DatasTraitment
    /// (Execute(SQLDirectReader)).
    /// </summary>
    public class SQLDirectReader
    {
        public event Action<SQLDirectReader> RawTraitement;
        public event Action<SQLDirectReader, SQLReaderResult> DatasTraitment;

        public NpgsqlConnection SQLConnection;
        public static int Geqo_threshold;

        private ListeConnexions _Connexions;
        private string _Sql;
        private ProgressTraitment _Traitment;

        public SQLDirectReader(ListeConnexions connexions)
        {
            _Connexions = connexions;
        }

        public SQLDirectReader(NpgsqlConnection connection, string sql)
        {
            SQLConnection = connection;
            _Sql = sql;
        }

        public void Execute(ProgressTraitment traitment)
        {
            _Traitment = traitment;
            using (SQLConnection = _Connexions.Ouvrir())
            {
                if (RawTraitement != null)
                    RawTraitement(this);
            }
        }

        public void Execute(SQLDirectReader parent)
        {
            _Traitment = parent._Traitment;
            using (NpgsqlCommand command = new NpgsqlCommand(_Sql, SQLConnection))
            using (SQLReaderResult result = new SQLReaderResult(command.ExecuteReader()))
            {
                if (DatasTraitment != null)
                    DatasTraitment(this, result);
            }
        }

        public void CancelCheck()
        {
            if (_Traitment != null)
                _Traitment.CancellationToken.ThrowIfCancellationRequested();
        }

        public static void GetGeqo(SQLDirectReader reader, NpgsqlConnection connection)
        {
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT current_setting('geqo_threshold')", connection))
                Geqo_threshold = int.Parse((string)command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        public static void SetGeqo(SQLDirectReader reader, NpgsqlConnection connection, int threshold)
        {
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT set_config('geqo_threshold', @valeur, false)", connection))
            {
                command.Parameters.AddWithValue("valeur", threshold.ToString(CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
        }
    }

    public static class ExtDataReader
    {
        /// <summary>
        /// Reads a column by name as an int, whatever its SQL type (text, integer, bigint). NULL
        /// reads as 0.
        /// </summary>
        public static int GetInt32(DbDataReader reader, string column)
        {
            object value = reader.GetValue(reader.GetOrdinal(column));
            return value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }

    public static class StringSQL
    {
        /// <summary>
        /// The quoted list to splice into an IN (...), single quotes doubled.
        /// </summary>
        public static string GenerationIN(IEnumerable<string> values)
        {
            return string.Join(", ", values.Select(v => "'" + v.Replace("'", "''") + "'"));
        }
    }
}
