/*
 * Reads call and agent-event rows from a database through an ADO.NET provider factory picked by
 * connection kind, and takes its query texts from the shared SqlQueries object. Each public read
 * opens its own connection, binds parameters by name and maps rows into Calls or AgentEvent
 * objects. GetCallsByDate reads aggregated rows and, when an agent query is set, reads per-agent
 * rows on the same open connection, then merges the two by key. The row converters for the date
 * queries are built from the first result's column names and cached on the instance. Read failures
 * are printed to the console and returned as null, except in GetMinID, which lets exceptions
 * through.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace ZalreTia
{
    internal class CallcenterData
    {
        private readonly string _connectionString;
        /// <summary>
        /// Applied to every command as CommandTimeout, which ADO.NET counts in seconds.
        /// </summary>
        private readonly int _commandTimeout;
        /// <summary>
        /// Every connection, command and parameter is created through this factory, so all of them
        /// belong to the same provider.
        /// </summary>
        private readonly DbProviderFactory _factory;
        public readonly SqlQueries SqlQueries;

        public CallcenterData(DBConnectionKind dBConnectionKind, string connectionString, int commandTimeout, SqlQueries sqlQueries)
        {
            this._connectionString = connectionString;
            this._commandTimeout = commandTimeout;
            this._factory = DBConnection.GetDbFactory(dBConnectionKind);
            this.SqlQueries = sqlQueries;
        }

        /// <summary>
        /// Reads only the first column of the first row and returns one less than it: a minimum of
        /// 500 gives 499. No row or a NULL leaves minId at 0, so the result is -1. Errors from
        /// opening or running the query propagate to the caller.
        /// </summary>
        public int GetMinID(DateTime dt)
        {
            Console.WriteLine($"Getting the min callId for calls later than {dt}");
            int minId = 0;

            using (var connection = this.CreateConnection())
            {
                connection.Open();
                this.ShowConnectionSuccessMessage();

                using (var command = this.CreateCommand(SqlQueries.CallsMinIDQuery, connection))
                {
                    this.AddParameter(command, "@dt", dt);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                minId = reader.GetInt32(0);
                            }

                            break;
                        }
                    }
                }
            }

            return minId - 1;
        }

        /// <summary>
        /// Returns null, not the events read before the failure, when the query fails.
        /// </summary>
        public List<AgentEvent> GetAgentEvents(DateTime minDt, DateTime maxDt)
        {
            using DbConnection connection = this.CreateConnection();
            List<AgentEvent> agentEvents = new List<AgentEvent>();
            try
            {
                connection.Open();
                this.ShowConnectionSuccessMessage();

                using DbCommand command = this.CreateCommand(SqlQueries.AgentEventsQuery, connection);
                this.AddParameter(command, "@minDt", minDt);
                this.AddParameter(command, "@maxDt", maxDt);

                using DbDataReader reader = command.ExecuteReader();
                // Columns are read by position: 0 is the switch id string, 1 the timestamp, 2 the
                // int kind, and 3 the nullable reason code. A NULL in columns 0 to 2 throws and
                // sends the whole read to the catch.
                while (reader.Read())
                {
                    string reasonCode = null;
                    if (!reader.IsDBNull(3))
                    {
                        reasonCode = reader.GetString(3);
                    }

                    agentEvents.Add(new AgentEvent()
                    {
                        employeeSwitchId = reader.GetString(0),
                        timestamp = reader.GetDateTime(1),
                        kind = reader.GetInt32(2),
                        reasonCode = reasonCode
                    });
                }

                // The using declarations dispose these same objects again when the method returns.
                reader.Close();
                command.Dispose();
                connection.Close();

                Console.WriteLine($"{agentEvents.Count} agent events between {minDt} and {maxDt} retrieved from the database");
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return null;
            }

            return agentEvents;
        }

        /// <summary>
        /// Returns null on any failure, because calls is only assigned once ConvertCalls finishes.
        /// </summary>
        public List<Calls> GetCalls(int minId)
        {
            List<Calls> calls = null;
            using DbConnection connection = this.CreateConnection();
            try
            {
                connection.Open();
                this.ShowConnectionSuccessMessage();

                using var command = this.CreateCommand(SqlQueries.CallsQuery, connection);
                this.AddParameter(command, "@minId", minId);
                // ConvertCalls reads by position, so CallsQuery must return columns in the order
                // ConvertCalls expects.
                calls = this.ConvertCalls(command);
                command.Dispose();
                connection.Close();


                Console.WriteLine($"{calls.Count} calls retrieved from the database");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return calls;
        }

        /// <summary>
        /// Both queries run one after the other on the one open connection, and each reader is
        /// closed before the next command starts. Returns null on any failure.
        /// </summary>
        public List<Calls> GetCallsByDate(DateTime minDt, DateTime maxDt)
        {
            using DbConnection connection = this.CreateConnection();

            try
            {
                connection.Open();
                this.ShowConnectionSuccessMessage();

                var calls = GetCallsByDateMain(minDt, maxDt, connection);
                Console.WriteLine($"{calls.Count} call rows retrieved from the database");

                // With no agent query set, the main rows are returned as read, duplicates and
                // zero-noc rows included; only this branch merges and filters.
                if (this.SqlQueries.CallsByDateAgentQuery != null)
                {
                    var callAgents = GetCallsByDateAgent(minDt, maxDt, connection);
                    Console.WriteLine($"{callAgents.Count} call agent rows retrieved from the database");

                    MergeCallsAgentsByDateAndSkill(calls, callAgents);
                }

                connection.Close();

                return calls;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Changes calls in place. Rows that share a GetKey value are summed into the first such
        /// row, then each agent row is added to its key's row and recorded as a segment. Example:
        /// main rows A (talk 10, noc 1) and B (talk 20, noc 0) with equal keys make A talk 30, noc
        /// 1. An agent row (talk 5, noc 2) on that key then makes A talk 35, noc 3 with one
        /// segment, and B is removed.
        /// </summary>
        private void MergeCallsAgentsByDateAndSkill(List<Calls> calls, List<CallAgent> callAgents)
        {
            Dictionary<string, Calls> dic = new Dictionary<string, Calls>();
            foreach (var call in calls)
            {
                string key = call.GetKey();
                Calls existing;
                if (dic.TryGetValue(key, out existing))
                {
                    existing.Add(call);
                }
                else
                {
                    // The first row for a key becomes the accumulator and stays in the list; later
                    // duplicates are added into it and dropped from calls at the end.
                    dic.Add(key, call);
                }
            }

            foreach (var callAgent in callAgents)
            {
                string key = callAgent.GetKey();
                Calls existing;
                if (!dic.TryGetValue(key, out existing))
                {
                    // A key missing from the main rows gets a new row that copies only the
                    // timestamp and tags; noc starts at 0, so the agent rows' noc alone decides
                    // whether the row survives the final filter.
                    existing = new Calls() { timestamp = callAgent.timestamp, tag1 = callAgent.tag1, tag2 = callAgent.tag2, tag3 = callAgent.tag3, noc = 0 };
                    dic.Add(key, existing);
                    calls.Add(existing);
                }
                existing.Add(callAgent);
            }

            // Drops the duplicates absorbed above and every row whose offered-call count ends at 0.
            calls.RemoveAll(x => x.noc.GetValueOrDefault() == 0 || dic[x.GetKey()] != x);
        }

        /// <summary>
        /// The caller owns the connection and must have opened it; this method only creates, runs
        /// and closes its own command and reader.
        /// </summary>
        private List<Calls> GetCallsByDateMain(DateTime minDt, DateTime maxDt, DbConnection connection)
        {
            using var command = this.CreateCommand(SqlQueries.CallsByDateQuery, connection);
            this.AddParameter(command, "@minDt", minDt);
            this.AddParameter(command, "@maxDt", maxDt);

            var result = new List<Calls>();
            using var reader = command.ExecuteReader();
            // Must run before the loop. On the first call it builds _callByDateConverter from this
            // reader's column names, and later calls keep that converter even if the columns
            // differ.
            this.InitGetCallByDate(reader);
            while (reader.Read())
            {
                result.Add(this._callByDateConverter(reader));
            }

            reader.Close();
            command.Dispose();

            return result;
        }

        private List<CallAgent> GetCallsByDateAgent(DateTime minDt, DateTime maxDt, DbConnection connection)
        {
            using var command = this.CreateCommand(SqlQueries.CallsByDateAgentQuery, connection);
            this.AddParameter(command, "@minDt", minDt);
            this.AddParameter(command, "@maxDt", maxDt);

            var result = new List<CallAgent>();
            using var reader = command.ExecuteReader();
            // Same caching as for the main query: the agent converter is fixed by the first
            // reader's columns.
            this.InitGetCallByDateAgent(reader);
            while (reader.Read())
            {
                result.Add(this._callByDateAgentConverter(reader));
            }

            reader.Close();
            command.Dispose();

            return result;
        }

        /// <summary>
        /// Turns a missing column into null instead of an exception, so optional columns can be
        /// skipped. DbDataReader.GetOrdinal signals an unknown name with IndexOutOfRangeException;
        /// any other exception still propagates.
        /// </summary>
        private static int? TryGetOrdinal(DbDataReader dataReader, string name)
        {
            try
            {
                return dataReader.GetOrdinal(name);
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Cached for the life of the instance; its captured ordinals fix the column layout for
        /// every later call.
        /// </summary>
        private Func<DbDataReader, Calls> _callByDateConverter;
        private void InitGetCallByDate(DbDataReader dataReader)
        {
            if (this._callByDateConverter != null)
            {
                return;
            }

            // timestamp is required, and a query without it throws here. Every other column is
            // optional and keeps its default when absent or NULL.
            var timestampOrdinal = dataReader.GetOrdinal("timestamp");
            var talkOrdinal = TryGetOrdinal(dataReader, "talk");
            var wrapOrdinal = TryGetOrdinal(dataReader, "wrap");
            var abandonOrdinal = TryGetOrdinal(dataReader, "abandon");
            var tag1Ordinal = TryGetOrdinal(dataReader, "tag1");
            var tag2Ordinal = TryGetOrdinal(dataReader, "tag2");
            var tag3Ordinal = TryGetOrdinal(dataReader, "tag3");

            this._callByDateConverter =
                r =>
                {
                    var call = new Calls()
                    {
                        timestamp = r.GetDateTime(timestampOrdinal)
                    };

                    if (talkOrdinal != null && !r.IsDBNull(talkOrdinal.Value))
                    {
                        call.talk = r.GetInt32(talkOrdinal.Value);
                    }

                    if (wrapOrdinal != null && !r.IsDBNull(wrapOrdinal.Value))
                    {
                        call.wrap = r.GetInt32(wrapOrdinal.Value);
                    }

                    if (abandonOrdinal != null && !r.IsDBNull(abandonOrdinal.Value))
                    {
                        call.abandon = r.GetInt32(abandonOrdinal.Value);
                    }

                    // tag1 and tag2 are read as 64-bit and tag3 as 32-bit, so the query's column
                    // types must suit GetInt64 and GetInt32.
                    if (tag1Ordinal != null && !r.IsDBNull(tag1Ordinal.Value))
                    {
                        call.tag1 = r.GetInt64(tag1Ordinal.Value);
                    }

                    if (tag2Ordinal != null && !r.IsDBNull(tag2Ordinal.Value))
                    {
                        call.tag2 = r.GetInt64(tag2Ordinal.Value);
                    }

                    if (tag3Ordinal != null && !r.IsDBNull(tag3Ordinal.Value))
                    {
                        call.tag3 = r.GetInt32(tag3Ordinal.Value);
                    }

                    // noc starts as the abandon value, which is 0 when the column is absent or
                    // NULL. During a merge, a main row with abandon 0 and no agent noc added is
                    // therefore dropped.
                    call.noc = call.abandon;

                    return call;
                };
        }

        private Func<DbDataReader, CallAgent> _callByDateAgentConverter;
        private void InitGetCallByDateAgent(DbDataReader dataReader)
        {
            if (this._callByDateAgentConverter != null)
            {
                return;
            }

            // Here agent, timestamp and noc are required columns, unlike in the main converter; a
            // NULL in any of them throws while the row is read.
            var agentOrdinal = dataReader.GetOrdinal("agent");
            var timestampOrdinal = dataReader.GetOrdinal("timestamp");
            var talkOrdinal = TryGetOrdinal(dataReader, "talk");
            var wrapOrdinal = TryGetOrdinal(dataReader, "wrap");
            var tag1Ordinal = TryGetOrdinal(dataReader, "tag1");
            var tag2Ordinal = TryGetOrdinal(dataReader, "tag2");
            var tag3Ordinal = TryGetOrdinal(dataReader, "tag3");
            var nocOrdinal = dataReader.GetOrdinal("noc");

            this._callByDateAgentConverter =
                r =>
                {
                    var call = new CallAgent()
                    {
                        agent = r.GetString(agentOrdinal),
                        timestamp = r.GetDateTime(timestampOrdinal),
                        noc = r.GetInt32(nocOrdinal)
                    };

                    if (talkOrdinal != null && !r.IsDBNull(talkOrdinal.Value))
                    {
                        call.talk = r.GetInt32(talkOrdinal.Value);
                    }

                    if (wrapOrdinal != null && !r.IsDBNull(wrapOrdinal.Value))
                    {
                        call.wrap = r.GetInt32(wrapOrdinal.Value);
                    }

                    if (tag1Ordinal != null && !r.IsDBNull(tag1Ordinal.Value))
                    {
                        call.tag1 = r.GetInt64(tag1Ordinal.Value);
                    }

                    if (tag2Ordinal != null && !r.IsDBNull(tag2Ordinal.Value))
                    {
                        call.tag2 = r.GetInt64(tag2Ordinal.Value);
                    }

                    if (tag3Ordinal != null && !r.IsDBNull(tag3Ordinal.Value))
                    {
                        call.tag3 = r.GetInt32(tag3Ordinal.Value);
                    }

                    return call;
                };
        }

        /// <summary>
        /// Maps columns by fixed position: 0 callid, 1 timestamp, 2 wrap, 3 talk, 4 to 6 the
        /// nullable tags, and 7 abandon. wrap comes before talk here. noc is left null for these
        /// rows.
        /// </summary>
        protected List<Calls> ConvertCalls(DbCommand cmd)
        {
            var calls = new List<Calls>();
            var dataReader = cmd.ExecuteReader();
            while (dataReader.Read())
            {
                var call = new Calls()
                {
                    callid = dataReader.GetInt32(0),
                    timestamp = dataReader.GetDateTime(1),
                    wrap = dataReader.GetInt32(2),
                    talk = dataReader.GetInt32(3),
                    abandon = dataReader.GetInt32(7)
                };
                if (!dataReader.IsDBNull(4))
                {
                    call.tag1 = dataReader.GetInt64(4);
                }

                if (!dataReader.IsDBNull(5))
                {
                    call.tag2 = dataReader.GetInt64(5);
                }

                if (!dataReader.IsDBNull(6))
                {
                    call.tag3 = dataReader.GetInt32(6);
                }

                // With FieldCount 8 only columns 0 to 7 exist, so timeToAnswer stays null; with 9
                // or more, column 8 is read when it isn't NULL.
                if (8 < dataReader.FieldCount)
                {
                    if (!dataReader.IsDBNull(8))
                    {
                        call.timeToAnswer = dataReader.GetInt32(8);
                    }
                }

                calls.Add(call);
            }

            dataReader.Close();
            return calls;
        }

        /// <summary>
        /// Returns an unopened connection; each caller opens and disposes it.
        /// </summary>
        private DbConnection CreateConnection()
        {
            var connection = _factory.CreateConnection();
            connection.ConnectionString = this._connectionString;
            return connection;
        }

        /// <summary>
        /// The command is bound to the given connection and gets the configured timeout; the caller
        /// disposes it.
        /// </summary>
        private DbCommand CreateCommand(string commandText, DbConnection connection)
        {
            var command = this._factory.CreateCommand();
            command.CommandText = commandText;
            command.Connection = connection;
            command.CommandTimeout = this._commandTimeout;

            return command;
        }

        /// <summary>
        /// With the ODBC provider, parameters bind by position rather than by name, so the order of
        /// AddParameter calls must match the order of placeholders in the query.
        /// </summary>
        private void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            var p = this._factory.CreateParameter();
            p.ParameterName = parameterName;
            p.Value = value;
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// Set by the first successful open, so the success message prints once for each
        /// CallcenterData instance.
        /// </summary>
        private bool _hasShownConnectionSuccessMessage = false;

        protected void ShowConnectionSuccessMessage()
        {
            if (!this._hasShownConnectionSuccessMessage)
            {
                Console.WriteLine("Connection to the database successful!");
                this._hasShownConnectionSuccessMessage = true;
            }
        }
    }
}
