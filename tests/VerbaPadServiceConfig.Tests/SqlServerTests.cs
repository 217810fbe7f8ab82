/*
 * Checks that MainMod.GetServerData returns the server's current date as a yyyy-MM-dd string for
 * an open connection.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace VerbaPadServiceConfig.Tests
{
    public class SqlServerTests
    {
        [Fact]
        public void GetServerData_ThroughTheStandIn_ReturnsTodaysDate()
        {
            using (SqlConnection conn = Database.Open())
            {
                // The expected date comes from the test machine's clock, so both clocks must agree
                // on the day.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), MainMod.GetServerData(conn, false));
            }
        }
    }
}
