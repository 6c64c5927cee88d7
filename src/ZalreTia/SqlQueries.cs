/*
 * Holds the SQL text for reading a call-center source, all built once in the constructor. For each
 * query, a non-blank custom query returned by getCustomQuery wins. Otherwise a built-in text is
 * chosen by DBKind, and the result is null when that kind has none. The id-paged call queries take
 * @minId and return at most CallsLimit rows ordered by id, while the Avaya date queries take
 * positional ? parameters for the start and the end.
 */
using System;

namespace ZalreTia
{
    enum DBKind
    {
        Custom = -1,
        Infinity = 0,
        Genesis = 1,
        Avaya = 2
    };

    class SqlQueries
    {
        /// <summary>
        /// Page size shared by the TOP clause of the built-in call queries and by the full-page
        /// test in ImportByCallsById, so changing it affects both.
        /// </summary>
        public const int CallsLimit = 500;

        public readonly string AgentEventsQuery;
        public readonly string CallsQuery;
        public readonly string CallsMinIDQuery;
        public readonly string CallsByDateQuery;
        public readonly string CallsByDateAgentQuery;



        /// <summary>
        /// getCustomQuery is called once for each query and may return null or blank to select the
        /// built-in text. hasVmcbAbandon affects only the Infinity calls query.
        /// </summary>
        public SqlQueries(bool hasVmcbAbandon, DBKind dbKind, Func<string, string> getCustomQuery)
        {
            AgentEventsQuery = GetAgentEventsQuery(getCustomQuery("agentEvents"), dbKind);
            CallsQuery = GetCallsQueryStatement(getCustomQuery("calls"), dbKind, hasVmcbAbandon);
            CallsMinIDQuery = GetCallsMinIDQuery(getCustomQuery("callsMinID"), dbKind);
            CallsByDateQuery = GetCallsByDateQuery(getCustomQuery("callsbyDate"), dbKind);
            CallsByDateAgentQuery = GetCallsByDateAgentQuery(getCustomQuery("callsByDateAgent"), dbKind);
        }

        private static string GetAgentEventsQuery(string query, DBKind dbKind)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                return query;
            }

            switch (dbKind)
            {
                case DBKind.Genesis:
                    return
                    @"SELECT [Name] as employeeSwitchId
            , [stamp] as StartTime
            , CAST([type] - 1 AS int) AS kind
            , [value] as reasonCode
            FROM dbo.statAgentTracker
            WHERE [type] IN (1, 2, 3, 4) AND Stamp >= @minDt AND Stamp < @maxDt
            AND stationType in (0, 10, 29)";
            }

            return null;
        }

        private string GetCallsByDateQuery(string query, DBKind dbKind)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                return query;
            }

            if (dbKind == DBKind.Avaya)
            {
                // The row time is rebuilt from ROW_DATE plus STARTTIME read as hhmm: 1430 gives
                // 60*14+30 = 870 minutes after midnight. Both bounds are inclusive, unlike in the
                // agent events query.
                return
@"SELECT
          CAST(ROW_DATE AS DATETIME YEAR TO MINUTE) + (60 * FLOOR(STARTTIME/100) + MOD(STARTTIME, 100)) UNITS MINUTE AS timestamp,
          CAST(SPLIT AS INT8) AS tag1,
          CAST(ABNCALLS AS INTEGER) AS abandon
        FROM hsplit
        WHERE
        CAST(ROW_DATE AS DATETIME YEAR TO MINUTE) + (60 * FLOOR(STARTTIME/100) + MOD(STARTTIME, 100)) UNITS MINUTE >= ? AND
        CAST(ROW_DATE AS DATETIME YEAR TO MINUTE) + (60 * FLOOR(STARTTIME/100) + MOD(STARTTIME, 100)) UNITS MINUTE <= ?
        ORDER BY ROW_DATE, STARTTIME;";
            }

            return null;
        }

        private string GetCallsByDateAgentQuery(string query, DBKind dbKind)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                return query;
            }

            if (dbKind == DBKind.Avaya)
            {
                // Uses the same hhmm time arithmetic and inclusive bounds as the calls-by-date
                // query. The talk and wrap columns are multiplied by 1000 before the cast to
                // integer.
                return
@"SELECT
          CAST(ROW_DATE AS DATETIME YEAR TO MINUTE) + (60 * FLOOR(STARTTIME/100) + MOD(STARTTIME, 100)) UNITS MINUTE AS timestamp,
          LOGID AS agent,
          CAST(SPLIT AS INT8) AS tag1,
          CAST(ACDCALLS AS INTEGER) AS noc,
          CAST(1000 * I_ACDTIME AS INTEGER) AS talk,
          CAST(1000 * TI_AUXTIME AS INTEGER) AS wrap
        FROM hagent
        WHERE
          CAST(ROW_DATE AS DATETIME YEAR TO MINUTE) + (60 * FLOOR(STARTTIME/100) + MOD(STARTTIME, 100)) UNITS MINUTE >= ?
          AND
          CAST(ROW_DATE AS DATETIME YEAR TO MINUTE) + (60 * FLOOR(STARTTIME/100) + MOD(STARTTIME, 100)) UNITS MINUTE <= ?
        ORDER BY ROW_DATE, STARTTIME;";
            }

            return null;
        }

        private static string GetCallsQueryStatement(string query, DBKind dbKind, bool hasVmcbAbandon)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                return query;
            }

            if (dbKind == DBKind.Genesis)
            {
                // cltId = from cltClients table (clt= client).
                // client.ClientNumber = tag1, client.BillingCode = tag2, client.Skill = tag3
                // callID == genesis callid
                // stamp / timestamp = starttime
                return
$@"SELECT TOP {CallsLimit} CAST(CE.callId AS int) as CallID, 
                    CS.Stamp as timestamp, 
                    CAST(1000 * CE.selDisc AS int) AS 'wrap',
                    CAST(1000 * CE.selTalk AS int) AS 'talk',
                    TRY_CAST(C.ClientNumber AS bigint) AS tag1,
                    TRY_CAST(C.BillingCode AS bigint) AS tag2,
                    CAST(C.Skill AS int) AS tag3,
                    case when ce . agtId Is Not NULL and ce . kind in ( 1 , 2 ) and ce . selTalk = 0 and ce . CompCode = 3 Then 1 --Abandon
                    When ce . CompCode = 2 Then 1 --System Abandon
                    --When ce.agtId Is Null and ce.kind in (1,2) and ce.CompCode=0 Then 1 --Greeting Hangup
                    Else 0
                    End as Abandons
                    FROM dbo.statCallEnd CE
                    JOIN dbo.statCallStart CS ON CS . callId = CE . callId
                    JOIN dbo.cltClients C ON C . cltId = CE . cltId
                    WHERE CE . Kind in ( 1 , 2 , 3 , 4 , 20 , 21 , 20 )
                    AND CE.callId > @minId ORDER BY CE.callId";
            }

            if (dbKind == DBKind.Infinity)
            {
                // VmcbAbandon is added to the abandon sum only when the source has that column.
                string vmcbAbandon = hasVmcbAbandon ? "+[VmcbAbandon]" : "";

                // Timestamp holds minutes counted from 1899-12-31, which DATEADD turns into a
                // date. The BETWEEN filters keep only rows whose talk, wrap and op times fit in
                // int, so the int CASTs cannot overflow.
                return 
$@"SELECT TOP {CallsLimit} ID, 
                    DATEADD(MINUTE,[Timestamp], '1899-12-31') AS timestamp,
                    CAST(CASE WHEN CallKind in (0, 1, 3, 16) THEN [Wraptime] ELSE [Optime] END AS int) AS 'wrap',
                    CAST([Talk] AS int) AS talk,
                    CAST([Account] AS bigint) as tag1, 
                    CAST([Billing] AS bigint) as tag2, 
                    [CDTNum] as tag3,
                    [Abandoned]+[SysAbandon]{vmcbAbandon}+[GreetHangup] as 'Abandons'
                    FROM mCallEnd
                    WHERE (CallKind in (0, 16, 2, 3, 4) or (CallKind = 1 and talk > 0)) 
                    AND talk BETWEEN -2147483648 AND 2147483647 AND [Wraptime] BETWEEN -2147483648 AND 2147483647 AND [Optime] BETWEEN -2147483648 AND 2147483647
                    AND [Account] NOT IN (0, 800) AND [Billing] NOT IN (0, 800) AND ID > @minId ORDER BY ID";
            }

            return null;
        }

        /// <summary>
        /// Supplies the starting id for id paging from a point in time. Only Genesis and Infinity
        /// have built-in texts.
        /// </summary>
        private static string GetCallsMinIDQuery(string query, DBKind dbKind)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                return query;
            }

            switch (dbKind)
            {
                case DBKind.Genesis:
                    return "SELECT CAST(MIN(callId) AS int) FROM dbo.statCallEnd WHERE Stamp > @dt";
                case DBKind.Infinity:
                    return "SELECT MIN(ID) FROM mCallEnd WHERE DATEADD(MINUTE,[Timestamp], '1899-12-31') > @dt";
                default:
                    break;
            }

            return null;
        }
    }
}
