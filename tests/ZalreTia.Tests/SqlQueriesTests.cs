/*
 * Builds SqlQueries directly from a flag, a DBKind and a function that looks up a custom query by
 * name, then checks the text of its query properties. A custom value replaces the built-in query.
 * Each DBKind has built-in text only for some queries and null for the rest.
 */
using System.Collections.Generic;
using Xunit;

namespace ZalreTia.Tests
{
    public class SqlQueriesTests
    {
        [Fact]
        public void CustomQueryWinsOverTheBuiltInOne()
        {
            // The whitespace-only value for callsByDateAgent is expected to give the built-in
            // hagent query, so a blank custom query counts as none.
            var custom = new Dictionary<string, string>
            {
                ["agentEvents"] = "A", ["calls"] = "B", ["callsMinID"] = "C", ["callsbyDate"] = "D", ["callsByDateAgent"] = " "
            };
            var queries = new SqlQueries(false, DBKind.Avaya, name => custom.GetValueOrDefault(name));
            Assert.Equal(new[] { "A", "B", "C", "D" }, new[] { queries.AgentEventsQuery, queries.CallsQuery, queries.CallsMinIDQuery, queries.CallsByDateQuery });
            Assert.Contains("FROM hagent", queries.CallsByDateAgentQuery);
        }

        /// <summary>
        /// With no custom queries: Infinity has only the two calls queries, Genesis has agent
        /// events and both calls queries, Avaya only the by-date query, and Custom has neither of
        /// the two properties checked.
        /// </summary>
        [Fact]
        public void EachDatabaseSystemHasItsBuiltInQueriesAndNullElsewhere()
        {
            var infinity = new SqlQueries(false, DBKind.Infinity, name => null);
            Assert.Null(infinity.AgentEventsQuery);
            Assert.Contains("FROM mCallEnd", infinity.CallsQuery);
            Assert.Contains("FROM mCallEnd", infinity.CallsMinIDQuery);
            Assert.Null(infinity.CallsByDateQuery);
            Assert.Null(infinity.CallsByDateAgentQuery);

            var genesis = new SqlQueries(false, DBKind.Genesis, name => null);
            Assert.Contains("FROM dbo.statAgentTracker", genesis.AgentEventsQuery);
            Assert.Contains("SELECT TOP 500", genesis.CallsQuery);
            Assert.Contains("FROM dbo.statCallEnd", genesis.CallsMinIDQuery);
            Assert.Null(genesis.CallsByDateQuery);
            Assert.Null(genesis.CallsByDateAgentQuery);

            var avaya = new SqlQueries(false, DBKind.Avaya, name => null);
            Assert.Null(avaya.AgentEventsQuery);
            Assert.Null(avaya.CallsQuery);
            Assert.Null(avaya.CallsMinIDQuery);
            Assert.Contains("FROM hsplit", avaya.CallsByDateQuery);

            var customOnly = new SqlQueries(false, DBKind.Custom, name => null);
            Assert.Null(customOnly.CallsQuery);
            Assert.Null(customOnly.CallsByDateAgentQuery);
        }

        /// <summary>
        /// A true first argument adds [VmcbAbandon] to the abandon sum of the Infinity calls query,
        /// and false leaves it out.
        /// </summary>
        [Fact]
        public void InfinityCallsCountVmcbAbandonOnlyWhenItHasIt()
        {
            Assert.Contains("[Abandoned]+[SysAbandon]+[VmcbAbandon]+[GreetHangup]", new SqlQueries(true, DBKind.Infinity, name => null).CallsQuery);
            Assert.Contains("[Abandoned]+[SysAbandon]+[GreetHangup]", new SqlQueries(false, DBKind.Infinity, name => null).CallsQuery);
        }
    }
}
