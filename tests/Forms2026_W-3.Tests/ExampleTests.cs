using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using RalriTo.Forms2026;
using SqlServerStub;
using Xunit;

namespace Forms2026_W_3.Tests {
    // The example program as a person runs it on its sample file, against the SQL Server stand-in.
    public class ExampleTests {
        [Fact]
        public void The_example_inserts_the_sample_selects_it_back_and_reports_a_failed_insert() {
            using var server = new TdsServer(0, new[] { Path.Combine(AppContext.BaseDirectory, "W-3", "Schema.sql") });
            server.Start();
            var connectionString = $"Data Source=127.0.0.1,{server.Port};User ID=w3;Password=w3";
            // The variable is process-wide, so it stays set for any later code in the same test
            // run.
            Environment.SetEnvironmentVariable("W3_CONNECTION_STRING", connectionString);
            var sample = Path.Combine(AppContext.BaseDirectory, "w-3-sample.json");
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // Output is redirected so the printed lines can be checked, and the finally restores
            // the real console even if an assertion throws.
            Console.SetOut(output);
            try {
                Assert.Equal(0, Example.Program.Main(new[] { "insert", sample }));
                Assert.Equal(0, Example.Program.Main(new[] { "select", "1", "2" }));
                // The sample's ids are already stored by the first insert, so this run must fail
                // with exit code 1.
                Assert.Equal(1, Example.Program.Main(new[] { "insert", sample }));
            } finally {
                Console.SetOut(standardOutput);
            }

            // lines[^2] is the next-to-last element, because when the output ends with a line
            // break the last element of the split is empty.
            var lines = output.ToString().Split(Environment.NewLine);
            Assert.Equal("insert of 2 W-3 record(s) succeeded", lines[0]);
            Assert.Equal("select of 2 W-3 record(s) succeeded", lines[1]);
            Assert.Contains("Employer_ID_number_# = 12-3456789", lines);
            Assert.Contains("Employers_name_1_# = Lakeside Bakery LLC", lines);
            Assert.Contains("Wages_tips_other_# = 96000.00", lines);
            Assert.Contains("941_# = True", lines);
            // Matches the "{  }" JSON that W_3Tests expects from Validate on a valid form.
            Assert.Contains("Validate(): {  }", lines);
            Assert.StartsWith("insert failed: Violation of PRIMARY KEY", lines[^2]);

            // Without the example's decrypt, the employer ID that it stored does not come back.
            using var connection = new SqlConnection(connectionString);
            var operations = new W_3_DatabaseOperations();
            // Reuses the nested DatabaseConnection from W_3DatabaseOperationsTests, which is
            // visible here because it is internal.
            operations.SetConnection(new W_3DatabaseOperationsTests.DatabaseConnection { Connection = connection });
            var stored = new List<object> { new W_3 { Id = 1 } };
            Assert.True(operations.Select(stored).Success);
            // The example stored the employer ID encrypted, and no SetEncryptionMethods call is
            // made here, so the field reads back as an empty string.
            Assert.Equal("", ((W_3)stored[0]).Employer_ID_number_);
        }
    }
}
