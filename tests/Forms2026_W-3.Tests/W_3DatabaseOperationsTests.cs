using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FireFormInterfaces;
using RalriTo.Forms2026;
using SqlServerStub;
using Xunit;

namespace Forms2026_W_3.Tests {
    // W_3_DatabaseOperations as a host joins it, against the SQL Server stand-in started with the shipped schema.
    public class W_3DatabaseOperationsTests : IDisposable {
        /// <summary>
        /// Transaction is always null, so every command these tests run goes through the bare
        /// connection.
        /// </summary>
        internal class DatabaseConnection : IDatabaseConnection {
            public SqlConnection Connection { get; init; }
            public SqlTransaction Transaction => null;
        }

        readonly TdsServer _server = new TdsServer(0, new[] { Path.Combine(AppContext.BaseDirectory, "W-3", "Schema.sql") });
        readonly SqlConnection _connection;

        public W_3DatabaseOperationsTests() {
            _server.Start();
            _connection = new SqlConnection($"Data Source=127.0.0.1,{_server.Port};User ID=w3;Password=w3");
        }

        /// <summary>
        /// The connection is disposed before the server it points at.
        /// </summary>
        public void Dispose() {
            _connection.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// With no arguments, SetEncryptionMethods receives two nulls. The encryption test relies
        /// on this to read the stored value without a decrypt.
        /// </summary>
        W_3_DatabaseOperations Operations(Func<string, string> encrypt = null, Func<string, string> decrypt = null) {
            var operations = new W_3_DatabaseOperations();
            operations.SetConnection(new DatabaseConnection { Connection = _connection });
            operations.SetEncryptionMethods(encrypt, decrypt);
            return operations;
        }

        /// <summary>
        /// Federal_tax_withheld_ is -0.05 so that a negative amount with two decimal places is
        /// round-tripped, and the country is CA rather than the US default.
        /// </summary>
        static W_3 Sample(long id) {
            return new W_3 {
                Id = id,
                Control_number_ = "C-7",
                Employer_ID_number_ = "12-3456789",
                Employers_name_1_ = "Acme Tools",
                Employers_country_ = "CA",
                Wages_tips_other_ = 1234.50m,
                Federal_tax_withheld_ = -0.05m,
                _941_ = true,
                Military_ = false,
            };
        }

        /// <summary>
        /// Only Id is set. Whatever Select does not fill stays null, which the delete test uses to
        /// tell that a row is gone.
        /// </summary>
        static List<object> Fresh(params long[] ids) {
            return ids.Select(id => (object)new W_3 { Id = id }).ToList();
        }

        [Fact]
        public void Insert_then_select_brings_back_strings_decimals_flags_and_nulls() {
            var operations = Operations();
            // Record 2 sets only its name, so all its other columns must come back null.
            Assert.True(operations.Insert(new List<object> { Sample(1), new W_3 { Id = 2, Employers_name_1_ = "Other" } }).Success);

            var loaded = Fresh(1, 2);
            Assert.True(operations.Select(loaded).Success);

            var form = (W_3)loaded[0];
            Assert.Equal("C-7", form.Control_number_);
            Assert.Equal("12-3456789", form.Employer_ID_number_);
            Assert.Equal("CA", form.Employers_country_);
            Assert.Equal(1234.50m, form.Wages_tips_other_);
            Assert.Equal(-0.05m, form.Federal_tax_withheld_);
            Assert.True(form._941_);
            Assert.False(form.Military_);
            // _943_ was never set, so it must come back null, not false.
            Assert.Null(form._943_);
            Assert.Null(form.Allocated_tips_);
            Assert.Null(form.Payer_email_);
            Assert.Equal("Other", ((W_3)loaded[1]).Employers_name_1_);
            Assert.Null(((W_3)loaded[1]).Wages_tips_other_);
        }

        [Fact]
        public void Amounts_go_to_the_server_alike_where_the_decimal_separator_is_a_comma() {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes 99.99 as "99,99", so this shows amounts do not reach the server
            // formatted with the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try {
                var operations = Operations();
                Assert.True(operations.Insert(new List<object> { Sample(1) }).Success);
                var changed = Sample(1);
                changed.Wages_tips_other_ = 99.99m;
                Assert.True(operations.Update(new List<object> { changed }).Success);

                var loaded = Fresh(1);
                operations.Select(loaded);
                Assert.Equal(99.99m, ((W_3)loaded[0]).Wages_tips_other_);
                Assert.Equal(-0.05m, ((W_3)loaded[0]).Federal_tax_withheld_);
            } finally {
                // Restores the culture so that other tests on this thread are unaffected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Update_changes_records_and_delete_removes_them() {
            var operations = Operations();
            operations.Insert(new List<object> { Sample(1), Sample(2) });
            var changed = Sample(1);
            // Setting a field to null in an Update must clear the stored column, not keep the old
            // value.
            changed.Control_number_ = null;
            changed.Wages_tips_other_ = 99.99m;
            changed._941_ = false;

            Assert.True(operations.Update(new List<object> { changed }).Success);
            var loaded = Fresh(1, 2);
            operations.Select(loaded);
            Assert.Null(((W_3)loaded[0]).Control_number_);
            Assert.Equal(99.99m, ((W_3)loaded[0]).Wages_tips_other_);
            Assert.False(((W_3)loaded[0])._941_);
            // Record 2 was not in the Update list, so it keeps the sample's 1234.50.
            Assert.Equal(1234.50m, ((W_3)loaded[1]).Wages_tips_other_);

            Assert.True(operations.Delete(Fresh(1)).Success);
            loaded = Fresh(1, 2);
            operations.Select(loaded);
            // Record 1 no longer exists, so its fresh object keeps the null name it was created
            // with.
            Assert.Null(((W_3)loaded[0]).Employers_name_1_);
            Assert.Equal("Acme Tools", ((W_3)loaded[1]).Employers_name_1_);
        }

        [Fact]
        public void Inserting_1200_records_goes_in_chunks_and_all_come_back() {
            var operations = Operations();
            var ids = Enumerable.Range(1, 1200).Select(id => (long)id).ToArray();

            Assert.True(operations.Insert(ids.Select(id => (object)new W_3 { Id = id, Wages_tips_other_ = id }).ToList()).Success);

            var loaded = Fresh(ids);
            Assert.True(operations.Select(loaded).Success);
            Assert.All(loaded.Cast<W_3>(), form => Assert.Equal(form.Id, form.Wages_tips_other_));
        }

        [Fact]
        public void The_employer_id_is_kept_encrypted_and_comes_back_decrypted() {
            // Base64 gives a reversible pair whose stored text differs from the input.
            Func<string, string> encrypt = text => text == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            Func<string, string> decrypt = text => text == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(text));
            Assert.True(Operations(encrypt, decrypt).Insert(new List<object> { Sample(1) }).Success);

            var decrypted = Fresh(1);
            Operations(encrypt, decrypt).Select(decrypted);
            var plain = Fresh(1);
            Operations().Select(plain);

            Assert.Equal("12-3456789", ((W_3)decrypted[0]).Employer_ID_number_);
            // Read with no decrypt, the stored employer ID comes back as an empty string rather
            // than the plain or encoded text.
            Assert.Equal("", ((W_3)plain[0]).Employer_ID_number_);
        }

        [Fact]
        public void Inserting_a_repeated_id_fails_with_the_exception_and_the_sql() {
            var operations = Operations();
            operations.Insert(new List<object> { Sample(1) });

            var result = operations.Insert(new List<object> { Sample(1) });

            Assert.False(result.Success);
            Assert.Contains("PRIMARY KEY", Assert.IsType<SqlException>(result.Exception).Message);
            // result.Sql carries the statement that failed, starting with the table name and its
            // Id column.
            Assert.StartsWith("INSERT INTO [Forms2026].[W-3] ([Id], ", result.Sql);

            // In chunks, the first chunk that fails is the one reported.
            operations.Insert(new List<object> { Sample(1100) });
            result = operations.Insert(Fresh(Enumerable.Range(1, 1200).Select(id => (long)id).ToArray()));
            Assert.False(result.Success);
            Assert.EndsWith("The duplicate key value is (1).", result.Exception.Message);
        }

        [Fact]
        public void GetTableParameterColumnNames_gives_the_table_types_columns_in_order() {
            // W-3_tbl is the table type in the Forms2026 schema. Its columns come back in declared
            // order: Id first, Select_Payer_ last, and the employer ID under its _enc column.
            var columns = Operations().GetTableParameterColumnNames("Forms2026", "W-3_tbl");

            Assert.Equal(54, columns.Count);
            Assert.Equal(new[] { "Id", "Control_number_", "Total_number_W2_" }, columns.Take(3));
            Assert.Contains("Employer_ID_number__enc", columns);
            Assert.Equal("Select_Payer_", columns.Last());
        }
    }
}
