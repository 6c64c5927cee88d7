/*
 * Reads appSettings from the application's config and turns them into typed values with defaults.
 * Invalid enum settings are printed and signalled by DBConnectionKind.Invalid or a null
 * SqlQueries. Bad numbers fall back to defaults, except sqlCommandTimeout and hasVmcbAbandon,
 * whose parse errors throw. Custom query texts come from a setting or a .sql file beside the
 * assembly, and are looked up through a delegate handed to SqlQueries.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace ZalreTia
{
    internal static class Config
    {
        /// <summary>
        /// Prefers sourceKind and falls back to dbConnectionKind only when sourceKind is empty or
        /// whitespace; when both are empty the default SQLServer is kept.
        /// </summary>
        public static DBConnectionKind GetDBConnectionKind()
        {
            DBConnectionKind dBConnectionKind = DBConnectionKind.SQLServer;
            var configKey = "sourceKind";
            var val = ConfigurationManager.AppSettings[configKey];
            if (string.IsNullOrWhiteSpace(val))
            {
                configKey = "dbConnectionKind";
                val = ConfigurationManager.AppSettings[configKey];
            }

            if (!string.IsNullOrWhiteSpace(val))
            {
                // Parsing is case-sensitive, so names must match the enum members exactly.
                if (!Enum.TryParse(val, out dBConnectionKind))
                {
                    Console.WriteLine($"Invalid value for \"{configKey}\"");
                    return DBConnectionKind.Invalid;
                }

                // Enum.TryParse also accepts numeric text, so "99" parses without error; IsDefined
                // rejects any number that has no named member.
                if (!Enum.IsDefined(typeof(DBConnectionKind), dBConnectionKind))
                {
                    Console.WriteLine($"Unknown value for \"{configKey}\"");
                    return DBConnectionKind.Invalid;
                }
            }

            Console.WriteLine("Source is set to: " + dBConnectionKind.ToString());
            return dBConnectionKind;
        }

        public static SqlQueries GetSqlQueries()
        {
            bool hasVmcbAbandon = false;
            var dbKindStr = ConfigurationManager.AppSettings["databaseSystem"];
            // Default for backwards compatibility.
            var dbKind = DBKind.Infinity;
            // Only a missing key keeps the default. An empty or whitespace value goes to TryParse,
            // fails, and makes the method return null.
            if (dbKindStr != null)
            {
                if (!Enum.TryParse(dbKindStr, out dbKind))
                {
                    Console.WriteLine("Invalid value for \"databaseSystem\"");
                    return null;
                }

                if (!Enum.IsDefined(typeof(DBKind), dbKind))
                {
                    Console.WriteLine("Unknown value for \"databaseSystem\"");
                    return null;
                }
            }

            Console.WriteLine($"Customer data base system variable set to {dbKind}");

            // hasVmcbAbandon is read only for Infinity and stays false for other kinds. An empty
            // setting means true, and any text other than true or false (in any case) makes
            // Boolean.Parse throw.
            if (dbKind == DBKind.Infinity)
            {
                var hasVmcbAbandonStr = ConfigurationManager.AppSettings["hasVmcbAbandon"];
                if (string.IsNullOrWhiteSpace(hasVmcbAbandonStr))
                {
                    hasVmcbAbandon = true;
                }
                else
                {
                    hasVmcbAbandon = Boolean.Parse(hasVmcbAbandonStr);
                }
            }

            // GetCustomQuery is passed as a delegate, so its setting and file lookups run whenever
            // SqlQueries invokes it.
            return new SqlQueries(hasVmcbAbandon, dbKind, GetCustomQuery);
        }

        /// <summary>
        /// Tries the setting queryName + "Query", then the file queryName + ".sql" in the
        /// assembly's directory; for "X" it tries XQuery, then X.sql. Returns null when neither
        /// exists, and a whitespace-only setting counts as missing.
        /// </summary>
        private static string GetCustomQuery(string queryName)
        {
            var query = ConfigurationManager.AppSettings[queryName + "Query"];
            if (string.IsNullOrWhiteSpace(query))
            {
                query = null;
                string binPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string file = Path.Combine(binPath, queryName + ".sql");
                if (File.Exists(file))
                {
                    query = File.ReadAllText(file);
                }
            }

            if (query != null)
            {
                Console.WriteLine($"Custom query to retrieve {queryName} is used.");
            }

            return query;
        }

        /// <summary>
        /// The value must parse as a double greater than 0; 0, negatives and unparsable text fall
        /// back to 6 with a message. Parsing uses the current culture's decimal separator.
        /// </summary>
        public static double GetCallByDateInterval()
        {
            var callsByDateInterval = ConfigurationManager.AppSettings["callsByDateInterval"];
            if (!string.IsNullOrWhiteSpace(callsByDateInterval))
            {
                double result;
                if (double.TryParse(callsByDateInterval, out result) && result > 0)
                {
                    return result;
                }
                else
                {
                    Console.WriteLine("Incorrect callsByDateInterval used. Using default 6 instead");
                }
            }
            return 6d;
        }

        /// <summary>
        /// Accepts 0 and any positive int; negatives or bad text fall back to 1000 with a message.
        /// </summary>
        public static int GetDelay()
        {
            var delay = ConfigurationManager.AppSettings["delay"];
            if (!string.IsNullOrWhiteSpace(delay))
            {
                int d;
                if (int.TryParse(delay, out d) && !(d < 0))
                {
                    return d;
                }
                else
                {
                    Console.WriteLine("Incorrect delay used. Using default 1000 instead");
                }
            }

            return 1000;
        }

        /// <summary>
        /// A missing or unparsable value gives 42 without a message; negative numbers are kept as
        /// given.
        /// </summary>
        public static int GetInitialImportDays()
        {
            var initialImportDaysStr = ConfigurationManager.AppSettings["initialImportDays"];
            int initialImportDays;

            if (initialImportDaysStr == null || !int.TryParse(initialImportDaysStr, out initialImportDays))
            {
                initialImportDays = 42;
            }

            return initialImportDays;
        }

        /// <summary>
        /// An empty value means 180; any other text goes to int.Parse, which throws on non-numeric
        /// or out-of-range input.
        /// </summary>
        public static int GetSqlCommandTimeout()
        {
            var sqlCommandTimeoutStr = ConfigurationManager.AppSettings["sqlCommandTimeout"];
            int sqlCommandTimeout;

            if (string.IsNullOrWhiteSpace(sqlCommandTimeoutStr))
            {
                sqlCommandTimeout = 180; // Default
            }
            else
            {
                sqlCommandTimeout = int.Parse(sqlCommandTimeoutStr);
            }

            return sqlCommandTimeout;
        }
    }
}
