/*
 * Moves W-3 records between in-memory IW_3 objects and the [Forms2026].[W-3] SQL Server table,
 * reading, inserting, updating and deleting them in bulk through one table-valued parameter named
 * @rows. Each public operation first checks that SetConnection ran. It then builds its SQL text
 * from the column list of the Forms2026 W-3_tbl table type, packs the items into a DataTable
 * shaped like that type, and runs one command per batch on the shared connection and optional
 * transaction. Select maps the returned rows back onto the caller's own objects by Id, through a
 * dictionary rebuilt on each call. Employer_ID_number_ passes through optional encrypt and decrypt
 * delegates, with the ciphertext kept in a companion _enc column, and the column list is read from
 * the catalog once and cached in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FireFormInterfaces;
using FireFormInterfaces.Forms2026;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;

namespace RalriTo.Forms2026
{
    /// <summary>
    /// Every method reads the connection, transaction and delegate fields, and Select, Update and
    /// Delete each replace the Id lookup, so calls made on one instance from several threads would
    /// share and overwrite that state.
    /// </summary>
    [FormType("W-3")]
    [FormYear(2026)]
    [DataOperations]
    public class W_3_DatabaseOperations : IDatabaseOperations
    {
        /// <summary>
        /// Set only by SetConnection; CheckConnection throws while it is null. ExecuteData,
        /// ExecuteSql and GetTableParameterColumnNames open it when it is closed, and nothing here
        /// closes it again.
        /// </summary>
        private SqlConnection _connection;
        /// <summary>
        /// May be null. When it is set, every command created here is enlisted in it, including the
        /// catalog lookup of the column list. SqlClient refuses to run a command on a connection
        /// with a pending local transaction unless the command's Transaction is set.
        /// </summary>
        private SqlTransaction _transaction;
        /// <summary>
        /// Optional. When non-null, GetDataIntoTableValue writes Employer_ID_number_ as an empty
        /// string and writes its encrypted form into Employer_ID_number__enc.
        /// </summary>
        private Func<string, string> _encrypt;
        /// <summary>
        /// Optional. When non-null, FillObjectFromDataRow decrypts the _enc column for rows whose
        /// plain Employer_ID_number_ is null, empty or whitespace.
        /// </summary>
        private Func<string, string> _decrypt;
        /// <summary>
        /// Either delegate may be null, which leaves that direction as plain text. The two act
        /// independently: with only encrypt set, rows are stored with an empty plain value, and
        /// Select then returns that empty value because without decrypt the plain column is copied
        /// as is.
        /// </summary>
        public void SetEncryptionMethods(Func<string, string> encrypt, Func<string, string> decrypt)
        {
            _encrypt = encrypt;
            _decrypt = decrypt;
        }
        /// <summary>
        /// Copies the connection and transaction out of the wrapper at call time, so a different
        /// transaction exposed by the wrapper later is not used until this is called again. This
        /// must run before Select, Insert, Update or Delete. A wrapper whose Connection is null is
        /// accepted here but makes CheckConnection throw later.
        /// </summary>
        public void SetConnection(IDatabaseConnection connection)
        {
            _connection = connection.Connection;
            _transaction = connection.Transaction;
        }

        /// <summary>
        /// Maps each Id to the caller's object for the current call. FindDataObjectUsingDataRow
        /// uses it to route each result row of Select back to the object that asked for it.
        /// FillDictionary rebuilds it on Select, Update and Delete; Insert does not touch it.
        /// </summary>
        private Dictionary<long, IW_3> _IdDataObjectDict = new Dictionary<long, IW_3>();
        private Dictionary<Guid, IW_3> _ObjectIdDataObjectDict = new Dictionary<Guid, IW_3>();
        public DatabaseOperationResult Select(List<object> dataItems)
        {
            // Fails fast with a plain Exception when SetConnection was never called. This runs
            // before GetSelectSql, whose catalog lookup would otherwise dereference the null
            // connection.
            CheckConnection();
            var sql = GetSelectSql();
            // FillDictionary must run before ExecuteData. Both calls to ChangeListType yield lists
            // of the same object references, so the objects ExecuteData fills are the ones keyed
            // here. Duplicate Ids make ToDictionary throw, and that exception escapes Select
            // instead of becoming a failed result.
            FillDictionary(ChangeListType(dataItems));

            return ExecuteData(ChangeListType(dataItems), sql);
        }
        /// <summary>
        /// Writes new rows using the Id each item already carries; no Id is generated or read back.
        /// Unlike the other three operations, it does not rebuild the Id dictionary.
        /// </summary>
        public DatabaseOperationResult Insert(List<object> dataItems)
        {
            CheckConnection();
            var sql = GetInsertSql();
            // Below 1000 items, one command carries the whole list. At 1000 or more, the list goes
            // through ChunkBy with a size of 500, and each chunk runs as its own command. For
            // example, 999 items make one command while 1000 items take the chunked path. The
            // count here includes items that ChangeListType later filters out.
            if (dataItems.Count < 1000)
            {
                return ExecuteSql(ChangeListType(dataItems), sql, _connection, _transaction);
            }
            else
            {
                // Results are added in chunk order. BlockingCollection is backed by a
                // ConcurrentQueue by default, so both the foreach and TryTake below see them first
                // in, first out.
                var operationResults = new System.Collections.Concurrent.BlockingCollection<DatabaseOperationResult>();

                // Chunks are cut from the unfiltered list; each chunk is filtered to IW_3 items
                // separately when it is executed.
                var chunks = SplitItemsByFormtype.ChunkBy(dataItems, 500);
                foreach(var chunk in chunks )
                {
                    // Chunks run one after another on the same connection and transaction. A
                    // failing chunk does not stop the later ones, since results are only inspected
                    // after every chunk has run.
                    operationResults.Add(ExecuteSql(ChangeListType(chunk), sql, _connection, _transaction));
                }

                //return the first failure since it's more important to know exactly where it happened
                foreach (var result in operationResults)
                {
                    // Enumerating a BlockingCollection with foreach reads a snapshot without
                    // removing items, so TryTake below still finds the first result.
                    if (!result.Success)
                    {
                        return result;
                    }
                }
                //if there was no failure, return the first success
                operationResults.TryTake(out var opResult);
                // TryTake removes the oldest result, which is the first chunk's. When nothing
                // failed, that result stands for the whole batch. The null-forgiving operator
                // relies on ChunkBy having produced at least one chunk.
                return opResult!;
            }
        }
        /// <summary>
        /// Overwrites, for every item whose Id matches a row, all table-type columns other than Id
        /// with the item's values. A nullable decimal or bool left empty is sent as DBNull and so
        /// clears the stored column. Items with no matching row change nothing and still report
        /// success.
        /// </summary>
        public DatabaseOperationResult Update(List<object> dataItems)
        {
            CheckConnection();
            var sql = GetUpdateSql();
            // Duplicate Ids among the items throw from ToDictionary here, before any SQL is sent,
            // rather than producing a failed result.
            FillDictionary(ChangeListType(dataItems));

            return ExecuteSql(ChangeListType(dataItems), sql, _connection, _transaction);
        }
        public DatabaseOperationResult Delete(List<object> dataItems)
        {
            CheckConnection();
            var sql = GetDeleteSql();
            // As in Update, duplicate Ids throw here before the DELETE is sent.
            FillDictionary(ChangeListType(dataItems));

            return ExecuteSql(ChangeListType(dataItems), sql, _connection, _transaction);
        }
        private List<IW_3> ChangeListType(List<object> objects)
        {
            var type = typeof(IW_3);
            return objects.Where(q=>type.IsAssignableFrom(q.GetType())).Select(q => (IW_3)q).ToList();
        }
        /// <summary>
        /// Applies the same IW_3 filter as ChangeListType but returns the items typed as object. A
        /// caller can use it to split a mixed list and pass back only what this class handles.
        /// </summary>
        public List<object> ExtractOperableItems(List<object> objects)
        {
            var type = typeof(IW_3);
            return objects.Where(q=>type.IsAssignableFrom(q.GetType())).ToList();
        }
        /// <summary>
        /// Only tests for null. A connection that is set but closed is opened later by ExecuteData,
        /// ExecuteSql or GetTableParameterColumnNames.
        /// </summary>
        private void CheckConnection()
        {
            if (_connection == null)
            {
                throw new Exception("SetConnection must be called before other methods");
            }
        }
        private void ClearDictionaries()
        {
            _IdDataObjectDict.Clear();
        }
        /// <summary>
        /// Builds a new dictionary from the items and replaces the field, so nothing from an
        /// earlier call survives. ToDictionary throws ArgumentException when two items share an Id.
        /// </summary>
        private void FillDictionary(List<IW_3> dataItems)
        {
            ClearDictionaries();
            _IdDataObjectDict = dataItems.ToDictionary(x => x.Id, x=>x);
        }
        private DatabaseOperationResult ExecuteData(List<IW_3> dataItems, string sql)
        {
            // Only the Closed state triggers Open; a connection in any other state is used as it
            // is.
            if (_connection.State == ConnectionState.Closed)
            {
                _connection.Open();
            }
            using (SqlCommand command = new SqlCommand())
            {
                // A null transaction leaves the command outside any transaction. A non-null one is
                // required when the connection has a pending local transaction.
                if (_transaction != null)
                {
                    command.Transaction = _transaction;
                }
                command.Connection = _connection;
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                // The DataTable carries one row per item, with every table-type column filled,
                // even though the SELECT only joins on Id.
                var dataTable = GetDataIntoTableValue(dataItems);
                // TypeName names the server table type whose column order
                // GetTableParameterColumnNames returned. SQL Server matches DataTable columns to
                // table-type columns by position, not by name.
                var sqlParam = new SqlParameter("@rows", SqlDbType.Structured) { Value = dataTable, TypeName = "Forms2026.W-3_tbl" };
                command.Parameters.Add(sqlParam);
                try
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        DataSet dataSet = new DataSet();
                        // Fill reads the whole result set into memory before any object is
                        // written, and it leaves the already-open connection open.
                        adapter.Fill(dataSet);
                        // Tables[0] is the SELECT's single result set. When no Id matches, it has
                        // no rows, the loop does nothing, and the call still reports success.
                        var table = dataSet.Tables[0];
                        foreach (DataRow row in table.Rows)
                        {
                            var dataObject = FindDataObjectUsingDataRow(row);
                            if (dataObject == null)
                            {
                                // A row whose Id was not among the items stops the loop. Rows
                                // mapped before it stay written into their objects, and the whole
                                // call reports failure.
                                throw new Exception("Value not found when mapping results");
                            }
                            // Overwrites the object's properties in place; properties whose column
                            // is not in the table type keep whatever value they had.
                            FillObjectFromDataRow(row, dataObject);
                        }
                    }
                    return new DatabaseOperationResult(true);
                }
                catch(Exception ex)
                {
                    return new DatabaseOperationResult(false, ex, sql);
                }
                
            }
        }
        /// <summary>
        /// Returns null when the Id is unknown, and ExecuteData turns that into a failure. Reading
        /// Id unboxes to long, which requires a bigint column; a DBNull or any other type throws
        /// InvalidCastException, which ExecuteData also catches as a failure.
        /// </summary>
        private IW_3? FindDataObjectUsingDataRow(DataRow row)
        {
            var rowId = (long)row["Id"];
            if (_IdDataObjectDict.ContainsKey(rowId))
            {
                return _IdDataObjectDict[rowId];
            }
            return null;
        }
        /// <summary>
        /// Sets each property only when the table type has that column. This matches GetSelectSql,
        /// which selects exactly those columns by the same test, so a column added to one must get
        /// a matching branch in the other. Field&lt;T&gt; turns DBNull into null for the nullable
        /// and reference types used here. After the first lookup, the column list comes from the
        /// static cache.
        /// </summary>
        private void FillObjectFromDataRow(DataRow row, IW_3 dataObject)
        {
            // Called once per row, but only the first call in the process reaches the server.
            // Building the HashSet per row costs one pass over the cached list.
            var columns = GetTableParameterColumnNames("Forms2026", "W-3_tbl");
            var hashColumns = new HashSet<string>();
            foreach(var column in columns)
            {
                hashColumns.Add(column);
            }
            // Id is the key the row was found by, so writing it back leaves the value unchanged.
            dataObject.Id = (long)row["Id"];
            if (hashColumns.Contains("Control_number_"))
            {
                // String columns are read as string?, so a DBNull in the table comes back as null
                // rather than an empty string.
                dataObject.Control_number_ = row.Field<string?>("Control_number_");
            }
            if (hashColumns.Contains("Payer_email_"))
            {
                dataObject.Payer_email_ = row.Field<string?>("Payer_email_");
            }
            if (hashColumns.Contains("Select_Payer_"))
            {
                dataObject.Select_Payer_ = row.Field<string?>("Select_Payer_");
            }
            if (hashColumns.Contains("Total_number_W2_"))
            {
                dataObject.Total_number_W2_ = row.Field<string?>("Total_number_W2_");
            }
            if (hashColumns.Contains("Payer_phone_"))
            {
                dataObject.Payer_phone_ = row.Field<string?>("Payer_phone_");
            }
            if (hashColumns.Contains("Establishment_number_"))
            {
                dataObject.Establishment_number_ = row.Field<string?>("Establishment_number_");
            }
            if (hashColumns.Contains("Wages_tips_other_"))
            {
                // Decimal columns are read as decimal?, which requires the result column to arrive
                // as a SQL decimal or numeric type; any other type makes Field throw
                // InvalidCastException.
                dataObject.Wages_tips_other_ = row.Field<decimal?>("Wages_tips_other_");
            }
            if (hashColumns.Contains("Federal_tax_withheld_"))
            {
                dataObject.Federal_tax_withheld_ = row.Field<decimal?>("Federal_tax_withheld_");
            }
            if (hashColumns.Contains("Social_security_wages_"))
            {
                dataObject.Social_security_wages_ = row.Field<decimal?>("Social_security_wages_");
            }
            if (hashColumns.Contains("Social_security_withheld_"))
            {
                dataObject.Social_security_withheld_ = row.Field<decimal?>("Social_security_withheld_");
            }
            if (hashColumns.Contains("Medicare_wages_tips_"))
            {
                dataObject.Medicare_wages_tips_ = row.Field<decimal?>("Medicare_wages_tips_");
            }
            if (hashColumns.Contains("Medicare_tax_withheld_"))
            {
                dataObject.Medicare_tax_withheld_ = row.Field<decimal?>("Medicare_tax_withheld_");
            }
            if (hashColumns.Contains("Social_security_tips_"))
            {
                dataObject.Social_security_tips_ = row.Field<decimal?>("Social_security_tips_");
            }
            if (hashColumns.Contains("Allocated_tips_"))
            {
                dataObject.Allocated_tips_ = row.Field<decimal?>("Allocated_tips_");
            }
            if (hashColumns.Contains("Dependent_care_benefits_"))
            {
                dataObject.Dependent_care_benefits_ = row.Field<decimal?>("Dependent_care_benefits_");
            }
            if (hashColumns.Contains("Nonqualified_457_"))
            {
                dataObject.Nonqualified_457_ = row.Field<decimal?>("Nonqualified_457_");
            }
            if (hashColumns.Contains("Deferred_compensation_"))
            {
                dataObject.Deferred_compensation_ = row.Field<decimal?>("Deferred_compensation_");
            }
            if (hashColumns.Contains("Other_EIN_"))
            {
                dataObject.Other_EIN_ = row.Field<string?>("Other_EIN_");
            }
            if (hashColumns.Contains("thirdparty_sick_pay_"))
            {
                // thirdparty_sick_pay_ is a text column, distinct from Third_party_sickpay_
                // further down, which is read as a nullable bool.
                dataObject.thirdparty_sick_pay_ = row.Field<string?>("thirdparty_sick_pay_");
            }
            if (hashColumns.Contains("State_"))
            {
                dataObject.State_ = row.Field<string?>("State_");
            }
            if (hashColumns.Contains("Employers_state_ID_"))
            {
                dataObject.Employers_state_ID_ = row.Field<string?>("Employers_state_ID_");
            }
            if (hashColumns.Contains("Income_tax_withheld_"))
            {
                dataObject.Income_tax_withheld_ = row.Field<decimal?>("Income_tax_withheld_");
            }
            if (hashColumns.Contains("State_wages_tips_"))
            {
                dataObject.State_wages_tips_ = row.Field<decimal?>("State_wages_tips_");
            }
            if (hashColumns.Contains("State_income_tax_"))
            {
                dataObject.State_income_tax_ = row.Field<decimal?>("State_income_tax_");
            }
            if (hashColumns.Contains("Local_wages_tips_"))
            {
                dataObject.Local_wages_tips_ = row.Field<decimal?>("Local_wages_tips_");
            }
            if (hashColumns.Contains("Local_income_tips_"))
            {
                dataObject.Local_income_tips_ = row.Field<decimal?>("Local_income_tips_");
            }
            if (hashColumns.Contains("Employers_contact_person_"))
            {
                dataObject.Employers_contact_person_ = row.Field<string?>("Employers_contact_person_");
            }
            if (hashColumns.Contains("Employers_telephone_"))
            {
                dataObject.Employers_telephone_ = row.Field<string?>("Employers_telephone_");
            }
            if (hashColumns.Contains("Employers_fax_number_"))
            {
                dataObject.Employers_fax_number_ = row.Field<string?>("Employers_fax_number_");
            }
            if (hashColumns.Contains("Employers_email_address_"))
            {
                dataObject.Employers_email_address_ = row.Field<string?>("Employers_email_address_");
            }
            if (hashColumns.Contains("Employer_ID_number_"))
            {
                // When decrypt is available, a non-blank plain value wins; this covers rows
                // written while no encrypt delegate was set. A blank plain value means the row
                // holds ciphertext, so the _enc column is decrypted. For example, a row with
                // Employer_ID_number_ "" and Employer_ID_number__enc "X" yields _decrypt("X").
                if (_decrypt != null)
                {
                    if (!string.IsNullOrWhiteSpace(row.Field<string?>("Employer_ID_number_")))
                    {
                        dataObject.Employer_ID_number_ = row.Field<string?>("Employer_ID_number_");
                    }
                    else
                    {
                        // The null-forgiving operator assumes _enc is filled whenever the plain
                        // column is blank; a DBNull there passes null to the decrypt delegate.
                        dataObject.Employer_ID_number_ = _decrypt(row.Field<string>("Employer_ID_number__enc")!);
                    }
                }
                else
                {
                    // Without a decrypt delegate, the plain column is copied even when it is
                    // blank, so rows that hold only ciphertext come back as an empty or null
                    // value.
                    dataObject.Employer_ID_number_ = row.Field<string?>("Employer_ID_number_");
                }
            }
            if (hashColumns.Contains("Employers_name_1_"))
            {
                dataObject.Employers_name_1_ = row.Field<string?>("Employers_name_1_");
            }
            if (hashColumns.Contains("Employers_code_"))
            {
                dataObject.Employers_code_ = row.Field<string?>("Employers_code_");
            }
            if (hashColumns.Contains("Employers_country_"))
            {
                dataObject.Employers_country_ = row.Field<string?>("Employers_country_");
            }
            if (hashColumns.Contains("Employers_state_"))
            {
                dataObject.Employers_state_ = row.Field<string?>("Employers_state_");
            }
            if (hashColumns.Contains("Employers_city_"))
            {
                dataObject.Employers_city_ = row.Field<string?>("Employers_city_");
            }
            if (hashColumns.Contains("Employers_address_2_"))
            {
                dataObject.Employers_address_2_ = row.Field<string?>("Employers_address_2_");
            }
            if (hashColumns.Contains("Employers_address_1_"))
            {
                dataObject.Employers_address_1_ = row.Field<string?>("Employers_address_1_");
            }
            if (hashColumns.Contains("Employers_name_2_"))
            {
                dataObject.Employers_name_2_ = row.Field<string?>("Employers_name_2_");
            }
            if (hashColumns.Contains("Third_party_sickpay_"))
            {
                // Bool columns are read as bool?, which requires a bit column in the result;
                // DBNull becomes null.
                dataObject.Third_party_sickpay_ = row.Field<bool?>("Third_party_sickpay_");
            }
            if (hashColumns.Contains("_941_"))
            {
                dataObject._941_ = row.Field<bool?>("_941_");
            }
            if (hashColumns.Contains("Ct_1_"))
            {
                dataObject.Ct_1_ = row.Field<bool?>("Ct_1_");
            }
            if (hashColumns.Contains("Military_"))
            {
                dataObject.Military_ = row.Field<bool?>("Military_");
            }
            if (hashColumns.Contains("Hshld_emp_"))
            {
                dataObject.Hshld_emp_ = row.Field<bool?>("Hshld_emp_");
            }
            if (hashColumns.Contains("_943_"))
            {
                dataObject._943_ = row.Field<bool?>("_943_");
            }
            if (hashColumns.Contains("_944_"))
            {
                dataObject._944_ = row.Field<bool?>("_944_");
            }
            if (hashColumns.Contains("Medicare_govt_emp_"))
            {
                dataObject.Medicare_govt_emp_ = row.Field<bool?>("Medicare_govt_emp_");
            }
            if (hashColumns.Contains("None_apply_"))
            {
                dataObject.None_apply_ = row.Field<bool?>("None_apply_");
            }
            if (hashColumns.Contains("State_local_non_501c_"))
            {
                dataObject.State_local_non_501c_ = row.Field<bool?>("State_local_non_501c_");
            }
            if (hashColumns.Contains("_501c_non_govt_"))
            {
                dataObject._501c_non_govt_ = row.Field<bool?>("_501c_non_govt_");
            }
            if (hashColumns.Contains("State_local_501c_"))
            {
                dataObject.State_local_501c_ = row.Field<bool?>("State_local_501c_");
            }
            if (hashColumns.Contains("Federal_govt_"))
            {
                dataObject.Federal_govt_ = row.Field<bool?>("Federal_govt_");
            }
        }

        /// <summary>
        /// Runs a command that returns no rows, for Insert, Update and Delete. The affected-row
        /// count is ignored, so a statement that matches nothing still reports success. The
        /// connection and transaction come in as arguments, though the callers here pass the
        /// instance fields.
        /// </summary>
        private DatabaseOperationResult ExecuteSql(List<IW_3> dataItems, string sql, SqlConnection connection, SqlTransaction transaction)
        {
            if (connection.State == ConnectionState.Closed)
            {
                // Opening happens outside the try, so a failure to connect throws out of the
                // public method rather than returning a failed result.
                connection.Open();
            }
            using (SqlCommand command = new SqlCommand())
            {
                // Enlisting in the transaction keeps every chunk of a large Insert inside the same
                // unit of work as the caller's other commands.
                if (transaction != null)
                {
                    command.Transaction = transaction;
                }
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                // Building the DataTable also sits outside the try, so an exception from the
                // encrypt delegate, or from a missing column such as Employer_ID_number__enc,
                // propagates to the caller.
                var dataTable = GetDataIntoTableValue(dataItems);
                var sqlParam = new SqlParameter("@rows", SqlDbType.Structured) { Value = dataTable, TypeName = "Forms2026.W-3_tbl" };
                command.Parameters.Add(sqlParam);
                try
                {
                    // Server errors are caught below and returned with the SQL text. Nothing here
                    // rolls back the transaction, so committing or rolling back after a failed
                    // result stays with the code that owns it.
                    command.ExecuteNonQuery();
                    return new DatabaseOperationResult(true);
                }
                catch(Exception ex)
                {
                    return new DatabaseOperationResult(false, ex, sql);
                }
                
            }
        }
        /// <summary>
        /// Builds one DataTable row per item, whose columns are exactly the table type's columns in
        /// catalog order. Columns.Add with only a name creates string columns, so every value is
        /// held as text in the DataTable. Columns the code does not assign keep the default DBNull.
        /// </summary>
        private DataTable GetDataIntoTableValue(List<IW_3> dataItems)
        {
            DataTable dataTable = new DataTable();
            var columns = GetTableParameterColumnNames("Forms2026", "W-3_tbl");
            var hashColumns = new HashSet<string>();
            foreach (var c in columns)
            {
                // This column order decides how SQL Server lines values up with the table type, so
                // it must stay in catalog order.
                dataTable.Columns.Add(c);
                hashColumns.Add(c);
            }
            foreach (var dataItem in dataItems)
            {
                var newRow = dataTable.NewRow();
                // Id is written unconditionally, so the table type must have an Id column; without
                // one, the indexer throws ArgumentException.
                newRow["Id"] = dataItem.Id;
                
                if (hashColumns.Contains("Control_number_"))
                {
                    // String properties are assigned as they are, with no trimming or length check
                    // against the table type's column size.
                    newRow["Control_number_"] = dataItem.Control_number_;
                }
                
                if (hashColumns.Contains("Total_number_W2_"))
                {
                    newRow["Total_number_W2_"] = dataItem.Total_number_W2_;
                }
                
                if (hashColumns.Contains("Establishment_number_"))
                {
                    newRow["Establishment_number_"] = dataItem.Establishment_number_;
                }
                
                if (hashColumns.Contains("Wages_tips_other_"))
                {
                    // Decimals are formatted with the invariant culture, so the text always uses a
                    // period as the separator. For example, 1234.5 becomes "1234.5" even where the
                    // current culture would write "1234,5". A missing value becomes DBNull.
                    if (dataItem.Wages_tips_other_.HasValue)
                    {
                    newRow["Wages_tips_other_"] = dataItem.Wages_tips_other_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Wages_tips_other_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Federal_tax_withheld_"))
                {
                    if (dataItem.Federal_tax_withheld_.HasValue)
                    {
                    newRow["Federal_tax_withheld_"] = dataItem.Federal_tax_withheld_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Federal_tax_withheld_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Social_security_wages_"))
                {
                    if (dataItem.Social_security_wages_.HasValue)
                    {
                    newRow["Social_security_wages_"] = dataItem.Social_security_wages_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Social_security_wages_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Social_security_withheld_"))
                {
                    if (dataItem.Social_security_withheld_.HasValue)
                    {
                    newRow["Social_security_withheld_"] = dataItem.Social_security_withheld_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Social_security_withheld_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Medicare_wages_tips_"))
                {
                    if (dataItem.Medicare_wages_tips_.HasValue)
                    {
                    newRow["Medicare_wages_tips_"] = dataItem.Medicare_wages_tips_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Medicare_wages_tips_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Medicare_tax_withheld_"))
                {
                    if (dataItem.Medicare_tax_withheld_.HasValue)
                    {
                    newRow["Medicare_tax_withheld_"] = dataItem.Medicare_tax_withheld_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Medicare_tax_withheld_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Social_security_tips_"))
                {
                    if (dataItem.Social_security_tips_.HasValue)
                    {
                    newRow["Social_security_tips_"] = dataItem.Social_security_tips_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Social_security_tips_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Allocated_tips_"))
                {
                    if (dataItem.Allocated_tips_.HasValue)
                    {
                    newRow["Allocated_tips_"] = dataItem.Allocated_tips_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Allocated_tips_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Dependent_care_benefits_"))
                {
                    if (dataItem.Dependent_care_benefits_.HasValue)
                    {
                    newRow["Dependent_care_benefits_"] = dataItem.Dependent_care_benefits_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Dependent_care_benefits_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Nonqualified_457_"))
                {
                    if (dataItem.Nonqualified_457_.HasValue)
                    {
                    newRow["Nonqualified_457_"] = dataItem.Nonqualified_457_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Nonqualified_457_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Deferred_compensation_"))
                {
                    if (dataItem.Deferred_compensation_.HasValue)
                    {
                    newRow["Deferred_compensation_"] = dataItem.Deferred_compensation_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Deferred_compensation_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Other_EIN_"))
                {
                    newRow["Other_EIN_"] = dataItem.Other_EIN_;
                }
                
                if (hashColumns.Contains("thirdparty_sick_pay_"))
                {
                    // Written as text, unlike Third_party_sickpay_ below, which is a nullable
                    // bool.
                    newRow["thirdparty_sick_pay_"] = dataItem.thirdparty_sick_pay_;
                }
                
                if (hashColumns.Contains("State_"))
                {
                    newRow["State_"] = dataItem.State_;
                }
                
                if (hashColumns.Contains("Employers_state_ID_"))
                {
                    newRow["Employers_state_ID_"] = dataItem.Employers_state_ID_;
                }
                
                if (hashColumns.Contains("Income_tax_withheld_"))
                {
                    if (dataItem.Income_tax_withheld_.HasValue)
                    {
                    newRow["Income_tax_withheld_"] = dataItem.Income_tax_withheld_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Income_tax_withheld_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("State_wages_tips_"))
                {
                    if (dataItem.State_wages_tips_.HasValue)
                    {
                    newRow["State_wages_tips_"] = dataItem.State_wages_tips_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["State_wages_tips_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("State_income_tax_"))
                {
                    if (dataItem.State_income_tax_.HasValue)
                    {
                    newRow["State_income_tax_"] = dataItem.State_income_tax_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["State_income_tax_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Local_wages_tips_"))
                {
                    if (dataItem.Local_wages_tips_.HasValue)
                    {
                    newRow["Local_wages_tips_"] = dataItem.Local_wages_tips_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Local_wages_tips_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Local_income_tips_"))
                {
                    if (dataItem.Local_income_tips_.HasValue)
                    {
                    newRow["Local_income_tips_"] = dataItem.Local_income_tips_.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        newRow["Local_income_tips_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Employers_contact_person_"))
                {
                    newRow["Employers_contact_person_"] = dataItem.Employers_contact_person_;
                }
                
                if (hashColumns.Contains("Employers_telephone_"))
                {
                    newRow["Employers_telephone_"] = dataItem.Employers_telephone_;
                }
                
                if (hashColumns.Contains("Employers_fax_number_"))
                {
                    newRow["Employers_fax_number_"] = dataItem.Employers_fax_number_;
                }
                
                if (hashColumns.Contains("Employers_email_address_"))
                {
                    newRow["Employers_email_address_"] = dataItem.Employers_email_address_;
                }
                
                if (hashColumns.Contains("Employer_ID_number_"))
                {
                    // With encrypt set, the plain column gets an empty string and only ciphertext
                    // is stored; without it, the plain value is stored and _enc gets an empty
                    // string. Both columns are written either way, so the table type must contain
                    // Employer_ID_number__enc whenever it contains Employer_ID_number_. The empty
                    // plain value is what tells FillObjectFromDataRow to decrypt on the way back.
                    if (_encrypt != null)
                    {
                        newRow["Employer_ID_number_"] = string.Empty;
                        newRow["Employer_ID_number__enc"] = _encrypt(dataItem.Employer_ID_number_);
                    }
                    else
                    {
                        // Leaving _enc empty in plain mode means a later reader with a decrypt
                        // delegate still takes the non-blank plain value and never decrypts.
                        newRow["Employer_ID_number_"] = dataItem.Employer_ID_number_;
                        newRow["Employer_ID_number__enc"] = string.Empty;
                    }
                }
                
                if (hashColumns.Contains("Employers_name_1_"))
                {
                    newRow["Employers_name_1_"] = dataItem.Employers_name_1_;
                }
                
                if (hashColumns.Contains("Employers_code_"))
                {
                    newRow["Employers_code_"] = dataItem.Employers_code_;
                }
                
                if (hashColumns.Contains("Employers_country_"))
                {
                    newRow["Employers_country_"] = dataItem.Employers_country_;
                }
                
                if (hashColumns.Contains("Employers_state_"))
                {
                    newRow["Employers_state_"] = dataItem.Employers_state_;
                }
                
                if (hashColumns.Contains("Employers_city_"))
                {
                    newRow["Employers_city_"] = dataItem.Employers_city_;
                }
                
                if (hashColumns.Contains("Employers_address_2_"))
                {
                    newRow["Employers_address_2_"] = dataItem.Employers_address_2_;
                }
                
                if (hashColumns.Contains("Employers_address_1_"))
                {
                    newRow["Employers_address_1_"] = dataItem.Employers_address_1_;
                }
                
                if (hashColumns.Contains("Employers_name_2_"))
                {
                    newRow["Employers_name_2_"] = dataItem.Employers_name_2_;
                }
                
                if (hashColumns.Contains("Third_party_sickpay_"))
                {
                    // An empty nullable bool becomes DBNull, so on Update it clears the stored
                    // column instead of leaving it as it was.
                    if (dataItem.Third_party_sickpay_.HasValue)
                    {
                    newRow["Third_party_sickpay_"] = dataItem.Third_party_sickpay_;
                    }
                    else
                    {
                        newRow["Third_party_sickpay_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("_941_"))
                {
                    if (dataItem._941_.HasValue)
                    {
                    newRow["_941_"] = dataItem._941_;
                    }
                    else
                    {
                        newRow["_941_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Ct_1_"))
                {
                    if (dataItem.Ct_1_.HasValue)
                    {
                    newRow["Ct_1_"] = dataItem.Ct_1_;
                    }
                    else
                    {
                        newRow["Ct_1_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Military_"))
                {
                    if (dataItem.Military_.HasValue)
                    {
                    newRow["Military_"] = dataItem.Military_;
                    }
                    else
                    {
                        newRow["Military_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Hshld_emp_"))
                {
                    if (dataItem.Hshld_emp_.HasValue)
                    {
                    newRow["Hshld_emp_"] = dataItem.Hshld_emp_;
                    }
                    else
                    {
                        newRow["Hshld_emp_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("_943_"))
                {
                    if (dataItem._943_.HasValue)
                    {
                    newRow["_943_"] = dataItem._943_;
                    }
                    else
                    {
                        newRow["_943_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("_944_"))
                {
                    if (dataItem._944_.HasValue)
                    {
                    newRow["_944_"] = dataItem._944_;
                    }
                    else
                    {
                        newRow["_944_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Medicare_govt_emp_"))
                {
                    if (dataItem.Medicare_govt_emp_.HasValue)
                    {
                    newRow["Medicare_govt_emp_"] = dataItem.Medicare_govt_emp_;
                    }
                    else
                    {
                        newRow["Medicare_govt_emp_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("None_apply_"))
                {
                    if (dataItem.None_apply_.HasValue)
                    {
                    newRow["None_apply_"] = dataItem.None_apply_;
                    }
                    else
                    {
                        newRow["None_apply_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("State_local_non_501c_"))
                {
                    if (dataItem.State_local_non_501c_.HasValue)
                    {
                    newRow["State_local_non_501c_"] = dataItem.State_local_non_501c_;
                    }
                    else
                    {
                        newRow["State_local_non_501c_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("_501c_non_govt_"))
                {
                    if (dataItem._501c_non_govt_.HasValue)
                    {
                    newRow["_501c_non_govt_"] = dataItem._501c_non_govt_;
                    }
                    else
                    {
                        newRow["_501c_non_govt_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("State_local_501c_"))
                {
                    if (dataItem.State_local_501c_.HasValue)
                    {
                    newRow["State_local_501c_"] = dataItem.State_local_501c_;
                    }
                    else
                    {
                        newRow["State_local_501c_"] = DBNull.Value;
                    }
                }
                
                if (hashColumns.Contains("Federal_govt_"))
                {
                    if (dataItem.Federal_govt_.HasValue)
                    {
                    newRow["Federal_govt_"] = dataItem.Federal_govt_;
                    }
                    else
                    {
                        newRow["Federal_govt_"] = DBNull.Value;
                    }
                }

                // These fields are assigned after the others, but assignment order is irrelevant;
                // only the DataTable's column order, fixed above, reaches the server.
                if (hashColumns.Contains("Payer_email_"))
                {
                    newRow["Payer_email_"] = dataItem.Payer_email_;
                }
                if (hashColumns.Contains("Payer_phone_"))
                {
                    newRow["Payer_phone_"] = dataItem.Payer_phone_;
                }
                if (hashColumns.Contains("Select_Payer_"))
                {
                    newRow["Select_Payer_"] = dataItem.Select_Payer_;
                }
                // Rows are appended in item order. The statements join on Id, so row order carries
                // no meaning to the server.
                dataTable.Rows.Add(newRow);
            }
            return dataTable;
        }
        private string GetInsertSql()
        {
            var columns = GetTableParameterColumnNames("Forms2026", "W-3_tbl");
            var hashColumns = new HashSet<string>();
            foreach (var column in columns)
            {
                hashColumns.Add(column);
            }
            var sql = """INSERT INTO [Forms2026].[W-3] (""";
            // suffix starts with the closing parenthesis of the column list, so concatenating sql
            // and suffix closes that list right before SELECT.
            var suffix = ") SELECT ";
            // Id is inserted from the item rather than generated, so the target table must accept
            // explicit Id values.
            sql += """[Id], """;
            suffix += """[Id], """;
            if (hashColumns.Contains("Control_number_"))
            {
                sql += """[Control_number_], """;
                suffix += """[Control_number_], """;
            }
            if (hashColumns.Contains("Total_number_W2_"))
            {
                sql += """[Total_number_W2_], """;
                suffix += """[Total_number_W2_], """;
            }
            if (hashColumns.Contains("Establishment_number_"))
            {
                sql += """[Establishment_number_], """;
                suffix += """[Establishment_number_], """;
            }
            if (hashColumns.Contains("Wages_tips_other_"))
            {
                sql += """[Wages_tips_other_], """;
                suffix += """[Wages_tips_other_], """;
            }
            if (hashColumns.Contains("Federal_tax_withheld_"))
            {
                sql += """[Federal_tax_withheld_], """;
                suffix += """[Federal_tax_withheld_], """;
            }
            if (hashColumns.Contains("Social_security_wages_"))
            {
                sql += """[Social_security_wages_], """;
                suffix += """[Social_security_wages_], """;
            }
            if (hashColumns.Contains("Social_security_withheld_"))
            {
                sql += """[Social_security_withheld_], """;
                suffix += """[Social_security_withheld_], """;
            }
            if (hashColumns.Contains("Medicare_wages_tips_"))
            {
                sql += """[Medicare_wages_tips_], """;
                suffix += """[Medicare_wages_tips_], """;
            }
            if (hashColumns.Contains("Medicare_tax_withheld_"))
            {
                sql += """[Medicare_tax_withheld_], """;
                suffix += """[Medicare_tax_withheld_], """;
            }
            if (hashColumns.Contains("Social_security_tips_"))
            {
                sql += """[Social_security_tips_], """;
                suffix += """[Social_security_tips_], """;
            }
            if (hashColumns.Contains("Allocated_tips_"))
            {
                sql += """[Allocated_tips_], """;
                suffix += """[Allocated_tips_], """;
            }
            if (hashColumns.Contains("Dependent_care_benefits_"))
            {
                sql += """[Dependent_care_benefits_], """;
                suffix += """[Dependent_care_benefits_], """;
            }
            if (hashColumns.Contains("Nonqualified_457_"))
            {
                sql += """[Nonqualified_457_], """;
                suffix += """[Nonqualified_457_], """;
            }
            if (hashColumns.Contains("Deferred_compensation_"))
            {
                sql += """[Deferred_compensation_], """;
                suffix += """[Deferred_compensation_], """;
            }
            if (hashColumns.Contains("Other_EIN_"))
            {
                sql += """[Other_EIN_], """;
                suffix += """[Other_EIN_], """;
            }
            if (hashColumns.Contains("thirdparty_sick_pay_"))
            {
                sql += """[thirdparty_sick_pay_], """;
                suffix += """[thirdparty_sick_pay_], """;
            }
            if (hashColumns.Contains("State_"))
            {
                sql += """[State_], """;
                suffix += """[State_], """;
            }
            if (hashColumns.Contains("Employers_state_ID_"))
            {
                sql += """[Employers_state_ID_], """;
                suffix += """[Employers_state_ID_], """;
            }
            if (hashColumns.Contains("Income_tax_withheld_"))
            {
                sql += """[Income_tax_withheld_], """;
                suffix += """[Income_tax_withheld_], """;
            }
            if (hashColumns.Contains("State_wages_tips_"))
            {
                sql += """[State_wages_tips_], """;
                suffix += """[State_wages_tips_], """;
            }
            if (hashColumns.Contains("State_income_tax_"))
            {
                sql += """[State_income_tax_], """;
                suffix += """[State_income_tax_], """;
            }
            if (hashColumns.Contains("Local_wages_tips_"))
            {
                sql += """[Local_wages_tips_], """;
                suffix += """[Local_wages_tips_], """;
            }
            if (hashColumns.Contains("Local_income_tips_"))
            {
                sql += """[Local_income_tips_], """;
                suffix += """[Local_income_tips_], """;
            }
            if (hashColumns.Contains("Employers_contact_person_"))
            {
                sql += """[Employers_contact_person_], """;
                suffix += """[Employers_contact_person_], """;
            }
            if (hashColumns.Contains("Employers_telephone_"))
            {
                sql += """[Employers_telephone_], """;
                suffix += """[Employers_telephone_], """;
            }
            if (hashColumns.Contains("Employers_fax_number_"))
            {
                sql += """[Employers_fax_number_], """;
                suffix += """[Employers_fax_number_], """;
            }
            if (hashColumns.Contains("Employers_email_address_"))
            {
                sql += """[Employers_email_address_], """;
                suffix += """[Employers_email_address_], """;
            }
            if (hashColumns.Contains("Employer_ID_number_"))
            {
                // The plain and _enc columns are added as a pair; the _enc name is not checked
                // against the type, so the type must define it.
                sql += """[Employer_ID_number_], """;
                suffix += """[Employer_ID_number_], """;
                sql += """[Employer_ID_number__enc], """;
                suffix += """[Employer_ID_number__enc], """;
            }
            if (hashColumns.Contains("Employers_name_1_"))
            {
                sql += """[Employers_name_1_], """;
                suffix += """[Employers_name_1_], """;
            }
            if (hashColumns.Contains("Employers_code_"))
            {
                sql += """[Employers_code_], """;
                suffix += """[Employers_code_], """;
            }
            if (hashColumns.Contains("Employers_country_"))
            {
                sql += """[Employers_country_], """;
                suffix += """[Employers_country_], """;
            }
            if (hashColumns.Contains("Employers_state_"))
            {
                sql += """[Employers_state_], """;
                suffix += """[Employers_state_], """;
            }
            if (hashColumns.Contains("Employers_city_"))
            {
                sql += """[Employers_city_], """;
                suffix += """[Employers_city_], """;
            }
            if (hashColumns.Contains("Employers_address_2_"))
            {
                sql += """[Employers_address_2_], """;
                suffix += """[Employers_address_2_], """;
            }
            if (hashColumns.Contains("Employers_address_1_"))
            {
                sql += """[Employers_address_1_], """;
                suffix += """[Employers_address_1_], """;
            }
            if (hashColumns.Contains("Employers_name_2_"))
            {
                sql += """[Employers_name_2_], """;
                suffix += """[Employers_name_2_], """;
            }
            if (hashColumns.Contains("Third_party_sickpay_"))
            {
                sql += """[Third_party_sickpay_], """;
                suffix += """[Third_party_sickpay_], """;
            }
            if (hashColumns.Contains("_941_"))
            {
                sql += """[_941_], """;
                suffix += """[_941_], """;
            }
            if (hashColumns.Contains("Ct_1_"))
            {
                sql += """[Ct_1_], """;
                suffix += """[Ct_1_], """;
            }
            if (hashColumns.Contains("Military_"))
            {
                sql += """[Military_], """;
                suffix += """[Military_], """;
            }
            if (hashColumns.Contains("Hshld_emp_"))
            {
                sql += """[Hshld_emp_], """;
                suffix += """[Hshld_emp_], """;
            }
            if (hashColumns.Contains("_943_"))
            {
                sql += """[_943_], """;
                suffix += """[_943_], """;
            }
            if (hashColumns.Contains("_944_"))
            {
                sql += """[_944_], """;
                suffix += """[_944_], """;
            }
            if (hashColumns.Contains("Medicare_govt_emp_"))
            {
                sql += """[Medicare_govt_emp_], """;
                suffix += """[Medicare_govt_emp_], """;
            }
            if (hashColumns.Contains("None_apply_"))
            {
                sql += """[None_apply_], """;
                suffix += """[None_apply_], """;
            }
            if (hashColumns.Contains("State_local_non_501c_"))
            {
                sql += """[State_local_non_501c_], """;
                suffix += """[State_local_non_501c_], """;
            }
            if (hashColumns.Contains("_501c_non_govt_"))
            {
                sql += """[_501c_non_govt_], """;
                suffix += """[_501c_non_govt_], """;
            }
            if (hashColumns.Contains("State_local_501c_"))
            {
                sql += """[State_local_501c_], """;
                suffix += """[State_local_501c_], """;
            }
            if (hashColumns.Contains("Federal_govt_"))
            {
                sql += """[Federal_govt_], """;
                suffix += """[Federal_govt_], """;
            }
            if (hashColumns.Contains("Payer_email_"))
            {
                sql += """[Payer_email_], """;
                suffix += """[Payer_email_], """;
            }
            if (hashColumns.Contains("Payer_phone_"))
            {
                sql += """[Payer_phone_], """;
                suffix += """[Payer_phone_], """;
            }
            if (hashColumns.Contains("Select_Payer_"))
            {
                sql += """[Select_Payer_], """;
                suffix += """[Select_Payer_], """;
            }
            // Every fragment ends in ", ", and trimming two characters from each string removes
            // the separator after the last column. Id is always present, so neither list is left
            // empty.
            sql = sql.Substring(0, sql.Length - 2);
            suffix = suffix.Substring(0, suffix.Length - 2);
            // The SELECT list reads from @rows itself, so each row of the table-valued parameter
            // becomes one inserted row.
            return $"{sql}{suffix} FROM @rows";
        }
        private string GetUpdateSql()
        {
            var columns = GetTableParameterColumnNames("Forms2026", "W-3_tbl");
            var hashColumns = new HashSet<string>();
            foreach (var column in columns)
            {
                hashColumns.Add(column);
            }
            var sql = """UPDATE a SET """;
            // The alias a is the target table and b is @rows; the SET list refers to both through
            // these aliases.
            var suffix = " FROM [Forms2026].[W-3] a INNER JOIN @rows b ";
            var idSql = "ON a.[Id] = b.Id";
            if (hashColumns.Contains("Control_number_"))
            {
                sql += "a.[Control_number_] = b.[Control_number_], ";
            }
            if (hashColumns.Contains("Total_number_W2_"))
            {
                sql += "a.[Total_number_W2_] = b.[Total_number_W2_], ";
            }
            if (hashColumns.Contains("Establishment_number_"))
            {
                sql += "a.[Establishment_number_] = b.[Establishment_number_], ";
            }
            if (hashColumns.Contains("Wages_tips_other_"))
            {
                sql += "a.[Wages_tips_other_] = b.[Wages_tips_other_], ";
            }
            if (hashColumns.Contains("Federal_tax_withheld_"))
            {
                sql += "a.[Federal_tax_withheld_] = b.[Federal_tax_withheld_], ";
            }
            if (hashColumns.Contains("Social_security_wages_"))
            {
                sql += "a.[Social_security_wages_] = b.[Social_security_wages_], ";
            }
            if (hashColumns.Contains("Social_security_withheld_"))
            {
                sql += "a.[Social_security_withheld_] = b.[Social_security_withheld_], ";
            }
            if (hashColumns.Contains("Medicare_wages_tips_"))
            {
                sql += "a.[Medicare_wages_tips_] = b.[Medicare_wages_tips_], ";
            }
            if (hashColumns.Contains("Medicare_tax_withheld_"))
            {
                sql += "a.[Medicare_tax_withheld_] = b.[Medicare_tax_withheld_], ";
            }
            if (hashColumns.Contains("Social_security_tips_"))
            {
                sql += "a.[Social_security_tips_] = b.[Social_security_tips_], ";
            }
            if (hashColumns.Contains("Allocated_tips_"))
            {
                sql += "a.[Allocated_tips_] = b.[Allocated_tips_], ";
            }
            if (hashColumns.Contains("Dependent_care_benefits_"))
            {
                sql += "a.[Dependent_care_benefits_] = b.[Dependent_care_benefits_], ";
            }
            if (hashColumns.Contains("Nonqualified_457_"))
            {
                sql += "a.[Nonqualified_457_] = b.[Nonqualified_457_], ";
            }
            if (hashColumns.Contains("Deferred_compensation_"))
            {
                sql += "a.[Deferred_compensation_] = b.[Deferred_compensation_], ";
            }
            if (hashColumns.Contains("Other_EIN_"))
            {
                sql += "a.[Other_EIN_] = b.[Other_EIN_], ";
            }
            if (hashColumns.Contains("thirdparty_sick_pay_"))
            {
                sql += "a.[thirdparty_sick_pay_] = b.[thirdparty_sick_pay_], ";
            }
            if (hashColumns.Contains("State_"))
            {
                sql += "a.[State_] = b.[State_], ";
            }
            if (hashColumns.Contains("Employers_state_ID_"))
            {
                sql += "a.[Employers_state_ID_] = b.[Employers_state_ID_], ";
            }
            if (hashColumns.Contains("Income_tax_withheld_"))
            {
                sql += "a.[Income_tax_withheld_] = b.[Income_tax_withheld_], ";
            }
            if (hashColumns.Contains("State_wages_tips_"))
            {
                sql += "a.[State_wages_tips_] = b.[State_wages_tips_], ";
            }
            if (hashColumns.Contains("State_income_tax_"))
            {
                sql += "a.[State_income_tax_] = b.[State_income_tax_], ";
            }
            if (hashColumns.Contains("Local_wages_tips_"))
            {
                sql += "a.[Local_wages_tips_] = b.[Local_wages_tips_], ";
            }
            if (hashColumns.Contains("Local_income_tips_"))
            {
                sql += "a.[Local_income_tips_] = b.[Local_income_tips_], ";
            }
            if (hashColumns.Contains("Employers_contact_person_"))
            {
                sql += "a.[Employers_contact_person_] = b.[Employers_contact_person_], ";
            }
            if (hashColumns.Contains("Employers_telephone_"))
            {
                sql += "a.[Employers_telephone_] = b.[Employers_telephone_], ";
            }
            if (hashColumns.Contains("Employers_fax_number_"))
            {
                sql += "a.[Employers_fax_number_] = b.[Employers_fax_number_], ";
            }
            if (hashColumns.Contains("Employers_email_address_"))
            {
                sql += "a.[Employers_email_address_] = b.[Employers_email_address_], ";
            }
            if (hashColumns.Contains("Employer_ID_number_"))
            {
                // Both Employer_ID columns are copied together, so switching between encrypted and
                // plain storage rewrites both sides on Update.
                sql += "a.[Employer_ID_number_] = b.[Employer_ID_number_], ";
                sql += "a.[Employer_ID_number__enc] = b.[Employer_ID_number__enc], ";
            }
            if (hashColumns.Contains("Employers_name_1_"))
            {
                sql += "a.[Employers_name_1_] = b.[Employers_name_1_], ";
            }
            if (hashColumns.Contains("Employers_code_"))
            {
                sql += "a.[Employers_code_] = b.[Employers_code_], ";
            }
            if (hashColumns.Contains("Employers_country_"))
            {
                sql += "a.[Employers_country_] = b.[Employers_country_], ";
            }
            if (hashColumns.Contains("Employers_state_"))
            {
                sql += "a.[Employers_state_] = b.[Employers_state_], ";
            }
            if (hashColumns.Contains("Employers_city_"))
            {
                sql += "a.[Employers_city_] = b.[Employers_city_], ";
            }
            if (hashColumns.Contains("Employers_address_2_"))
            {
                sql += "a.[Employers_address_2_] = b.[Employers_address_2_], ";
            }
            if (hashColumns.Contains("Employers_address_1_"))
            {
                sql += "a.[Employers_address_1_] = b.[Employers_address_1_], ";
            }
            if (hashColumns.Contains("Employers_name_2_"))
            {
                sql += "a.[Employers_name_2_] = b.[Employers_name_2_], ";
            }
            if (hashColumns.Contains("Third_party_sickpay_"))
            {
                sql += "a.[Third_party_sickpay_] = b.[Third_party_sickpay_], ";
            }
            if (hashColumns.Contains("_941_"))
            {
                sql += "a.[_941_] = b.[_941_], ";
            }
            if (hashColumns.Contains("Ct_1_"))
            {
                sql += "a.[Ct_1_] = b.[Ct_1_], ";
            }
            if (hashColumns.Contains("Military_"))
            {
                sql += "a.[Military_] = b.[Military_], ";
            }
            if (hashColumns.Contains("Hshld_emp_"))
            {
                sql += "a.[Hshld_emp_] = b.[Hshld_emp_], ";
            }
            if (hashColumns.Contains("_943_"))
            {
                sql += "a.[_943_] = b.[_943_], ";
            }
            if (hashColumns.Contains("_944_"))
            {
                sql += "a.[_944_] = b.[_944_], ";
            }
            if (hashColumns.Contains("Medicare_govt_emp_"))
            {
                sql += "a.[Medicare_govt_emp_] = b.[Medicare_govt_emp_], ";
            }
            if (hashColumns.Contains("None_apply_"))
            {
                sql += "a.[None_apply_] = b.[None_apply_], ";
            }
            if (hashColumns.Contains("State_local_non_501c_"))
            {
                sql += "a.[State_local_non_501c_] = b.[State_local_non_501c_], ";
            }
            if (hashColumns.Contains("_501c_non_govt_"))
            {
                sql += "a.[_501c_non_govt_] = b.[_501c_non_govt_], ";
            }
            if (hashColumns.Contains("State_local_501c_"))
            {
                sql += "a.[State_local_501c_] = b.[State_local_501c_], ";
            }
            if (hashColumns.Contains("Federal_govt_"))
            {
                sql += "a.[Federal_govt_] = b.[Federal_govt_], ";
            }
            if (hashColumns.Contains("Payer_email_"))
            {
                sql += "a.[Payer_email_] = b.[Payer_email_], ";
            }
            if (hashColumns.Contains("Payer_phone_"))
            {
                sql += "a.[Payer_phone_] = b.[Payer_phone_], ";
            }
            if (hashColumns.Contains("Select_Payer_"))
            {
                sql += "a.[Select_Payer_] = b.[Select_Payer_], ";
            }
            // Trims the trailing ", " after the last assignment before the FROM clause is
            // appended. This needs at least one non-Id column in the type.
            sql = sql.Substring(0, sql.Length - 2);
            return sql + suffix + idSql;
        }
        private string GetSelectSql()
        {
            var columns = GetTableParameterColumnNames("Forms2026", "W-3_tbl");
            var hashColumns = new HashSet<string>();
            foreach (var column in columns)
            {
                hashColumns.Add(column);
            }
            // Starting the list with a.[Id] keeps it non-empty, so the final trim always leaves a
            // valid column list.
            var sql = """SELECT a.[Id], """;
            var suffix = " FROM [Forms2026].[W-3] a INNER JOIN @rows b ";
            var idSql = "ON a.[Id] = b.Id";
            if (hashColumns.Contains("Control_number_"))
            {
                sql += "a.[Control_number_], ";
            }
            if (hashColumns.Contains("Total_number_W2_"))
            {
                sql += "a.[Total_number_W2_], ";
            }
            if (hashColumns.Contains("Establishment_number_"))
            {
                sql += "a.[Establishment_number_], ";
            }
            if (hashColumns.Contains("Wages_tips_other_"))
            {
                sql += "a.[Wages_tips_other_], ";
            }
            if (hashColumns.Contains("Federal_tax_withheld_"))
            {
                sql += "a.[Federal_tax_withheld_], ";
            }
            if (hashColumns.Contains("Social_security_wages_"))
            {
                sql += "a.[Social_security_wages_], ";
            }
            if (hashColumns.Contains("Social_security_withheld_"))
            {
                sql += "a.[Social_security_withheld_], ";
            }
            if (hashColumns.Contains("Medicare_wages_tips_"))
            {
                sql += "a.[Medicare_wages_tips_], ";
            }
            if (hashColumns.Contains("Medicare_tax_withheld_"))
            {
                sql += "a.[Medicare_tax_withheld_], ";
            }
            if (hashColumns.Contains("Social_security_tips_"))
            {
                sql += "a.[Social_security_tips_], ";
            }
            if (hashColumns.Contains("Allocated_tips_"))
            {
                sql += "a.[Allocated_tips_], ";
            }
            if (hashColumns.Contains("Dependent_care_benefits_"))
            {
                sql += "a.[Dependent_care_benefits_], ";
            }
            if (hashColumns.Contains("Nonqualified_457_"))
            {
                sql += "a.[Nonqualified_457_], ";
            }
            if (hashColumns.Contains("Deferred_compensation_"))
            {
                sql += "a.[Deferred_compensation_], ";
            }
            if (hashColumns.Contains("Other_EIN_"))
            {
                sql += "a.[Other_EIN_], ";
            }
            if (hashColumns.Contains("thirdparty_sick_pay_"))
            {
                sql += "a.[thirdparty_sick_pay_], ";
            }
            if (hashColumns.Contains("State_"))
            {
                sql += "a.[State_], ";
            }
            if (hashColumns.Contains("Employers_state_ID_"))
            {
                sql += "a.[Employers_state_ID_], ";
            }
            if (hashColumns.Contains("Income_tax_withheld_"))
            {
                sql += "a.[Income_tax_withheld_], ";
            }
            if (hashColumns.Contains("State_wages_tips_"))
            {
                sql += "a.[State_wages_tips_], ";
            }
            if (hashColumns.Contains("State_income_tax_"))
            {
                sql += "a.[State_income_tax_], ";
            }
            if (hashColumns.Contains("Local_wages_tips_"))
            {
                sql += "a.[Local_wages_tips_], ";
            }
            if (hashColumns.Contains("Local_income_tips_"))
            {
                sql += "a.[Local_income_tips_], ";
            }
            if (hashColumns.Contains("Employers_contact_person_"))
            {
                sql += "a.[Employers_contact_person_], ";
            }
            if (hashColumns.Contains("Employers_telephone_"))
            {
                sql += "a.[Employers_telephone_], ";
            }
            if (hashColumns.Contains("Employers_fax_number_"))
            {
                sql += "a.[Employers_fax_number_], ";
            }
            if (hashColumns.Contains("Employers_email_address_"))
            {
                sql += "a.[Employers_email_address_], ";
            }
            if (hashColumns.Contains("Employer_ID_number_"))
            {
                sql += "a.[Employer_ID_number_], ";
                // _enc is selected alongside the plain column so that FillObjectFromDataRow can
                // decrypt when the plain value is blank.
                sql += "a.[Employer_ID_number__enc], ";
            }
            if (hashColumns.Contains("Employers_name_1_"))
            {
                sql += "a.[Employers_name_1_], ";
            }
            if (hashColumns.Contains("Employers_code_"))
            {
                sql += "a.[Employers_code_], ";
            }
            if (hashColumns.Contains("Employers_country_"))
            {
                sql += "a.[Employers_country_], ";
            }
            if (hashColumns.Contains("Employers_state_"))
            {
                sql += "a.[Employers_state_], ";
            }
            if (hashColumns.Contains("Employers_city_"))
            {
                sql += "a.[Employers_city_], ";
            }
            if (hashColumns.Contains("Employers_address_2_"))
            {
                sql += "a.[Employers_address_2_], ";
            }
            if (hashColumns.Contains("Employers_address_1_"))
            {
                sql += "a.[Employers_address_1_], ";
            }
            if (hashColumns.Contains("Employers_name_2_"))
            {
                sql += "a.[Employers_name_2_], ";
            }
            if (hashColumns.Contains("Third_party_sickpay_"))
            {
                sql += "a.[Third_party_sickpay_], ";
            }
            if (hashColumns.Contains("_941_"))
            {
                sql += "a.[_941_], ";
            }
            if (hashColumns.Contains("Ct_1_"))
            {
                sql += "a.[Ct_1_], ";
            }
            if (hashColumns.Contains("Military_"))
            {
                sql += "a.[Military_], ";
            }
            if (hashColumns.Contains("Hshld_emp_"))
            {
                sql += "a.[Hshld_emp_], ";
            }
            if (hashColumns.Contains("_943_"))
            {
                sql += "a.[_943_], ";
            }
            if (hashColumns.Contains("_944_"))
            {
                sql += "a.[_944_], ";
            }
            if (hashColumns.Contains("Medicare_govt_emp_"))
            {
                sql += "a.[Medicare_govt_emp_], ";
            }
            if (hashColumns.Contains("None_apply_"))
            {
                sql += "a.[None_apply_], ";
            }
            if (hashColumns.Contains("State_local_non_501c_"))
            {
                sql += "a.[State_local_non_501c_], ";
            }
            if (hashColumns.Contains("_501c_non_govt_"))
            {
                sql += "a.[_501c_non_govt_], ";
            }
            if (hashColumns.Contains("State_local_501c_"))
            {
                sql += "a.[State_local_501c_], ";
            }
            if (hashColumns.Contains("Federal_govt_"))
            {
                sql += "a.[Federal_govt_], ";
            }
            if (hashColumns.Contains("Payer_email_"))
            {
                sql += "a.[Payer_email_], ";
            }
            if (hashColumns.Contains("Payer_phone_"))
            {
                sql += "a.[Payer_phone_], ";
            }
            if (hashColumns.Contains("Select_Payer_"))
            {
                sql += "a.[Select_Payer_], ";
            }
            sql = sql.Substring(0, sql.Length - 2);
            // The result has the form SELECT a.[Id], a.[...] FROM [Forms2026].[W-3] a INNER JOIN
            // @rows b ON a.[Id] = b.Id.
            return sql + suffix + idSql;
        }
        private string GetDeleteSql()
        {
            var sql = "DELETE a ";
            var suffix = "FROM [Forms2026].[W-3] a INNER JOIN @rows b ";
            var idSql = "ON a.[Id] = b.Id";
            return sql + suffix + idSql;
        }
        private delegate void SetSqlParameters(SqlParameterCollection parameters, IW_3 data);
        /// <summary>
        /// Static, so one list is shared by every instance; the first non-empty lookup fills it for
        /// the rest of the process.
        /// </summary>
        private static List<string> _tableColumnNames = new List<string>();
        /// <summary>
        /// Returns the cached list when it is non-empty, ignoring the schema and type arguments.
        /// Otherwise it queries the catalog on the instance's connection, which must already be
        /// set. A type that does not exist yields an empty list that is not cached, so the next
        /// call queries again. Callers receive the cached list itself, not a copy.
        /// </summary>
        public List<string> GetTableParameterColumnNames(string schemaName, string tableTypeName)
        {
            if (_tableColumnNames.Count > 0)
            {
                return _tableColumnNames;
            }
            // Needed because the first column lookup can come before any command has opened the
            // connection.
            if (_connection.State == ConnectionState.Closed)
            {
                _connection.Open();
            }
            List<string> columns = new();
            // Joins table types to their columns and schema and orders by column_id, which is the
            // declared column order and the positional order a table-valued parameter needs.
            string sql = """
                SELECT c.name AS ColumnName
                FROM sys.table_types tt
                	INNER JOIN sys.columns c ON c.object_id = tt.type_table_object_id
                	INNER JOIN sys.schemas s ON tt.schema_id=s.schema_id
                WHERE tt.name=@tableTypeName
                	AND s.name=@schemaName
                	ORDER BY tt.name, c.column_id
                """;
            using (SqlCommand command = new SqlCommand())
            {
                // Enlisting here matters because this lookup can run in the middle of the caller's
                // transaction, on the same connection.
                if (_transaction != null)
                {
                    command.Transaction = _transaction;
                }
                command.Connection = _connection;
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                // The schema and type names are passed as parameters rather than spliced into the
                // query text.
                command.Parameters.AddWithValue("tableTypeName", tableTypeName);
                command.Parameters.AddWithValue("schemaName", schemaName);
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    DataSet dataSet = new DataSet();
                    adapter.Fill(dataSet);
                    var table = dataSet.Tables[0];
                    foreach (DataRow row in table.Rows)
                    {
                        // Each row holds one column name; the list keeps the catalog order that
                        // the DataTable and SQL builders rely on.
                        columns.Add(row["ColumnName"].ToString()!);
                    }
                }
            }
            // The cache is replaced only after the whole read completes; an empty result leaves it
            // empty.
            _tableColumnNames = columns;
            return columns;
        }
    }
}
