// The parts of the FireForm host's shared library FireFormInterfaces that the W-3 form uses.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using FireFormValidations;

namespace FireFormInterfaces {
    /// <summary>
    /// Program reads FormType, FormYear, DataObject and DataOperationClass off a class to pick the
    /// form. All of them apply to classes only and, with AllowMultiple left false, can appear at
    /// most once each.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FormTypeAttribute : Attribute {
        public FormTypeAttribute(string formType) { FormType = formType; }
        /// <summary>
        /// Program compares this with == to "W-3", so case and dashes must match exactly.
        /// </summary>
        public string FormType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FormYearAttribute : Attribute {
        public FormYearAttribute(int formYear) { FormYear = formYear; }
        public int FormYear { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DataObjectAttribute : Attribute {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DataOperationClassAttribute : Attribute {
        /// <summary>
        /// Only stores the Type. Program creates an instance with Activator and casts it to
        /// IDatabaseOperations, so a type that does not implement that interface fails there.
        /// </summary>
        public DataOperationClassAttribute(Type operationClass) { OperationClass = operationClass; }
        public Type OperationClass { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DataOperationsAttribute : Attribute {
    }

    public interface IId {
        /// <summary>
        /// Program sets Id on a new instance for select and delete, then prints it back.
        /// </summary>
        long Id { get; set; }
    }

    public interface IFormValidation {
        ValidationResult Validate();
    }

    public interface IDatabaseConnection {
        SqlConnection Connection { get; }
        SqlTransaction Transaction { get; }
    }

    /// <summary>
    /// Program calls SetConnection and SetEncryptionMethods first. It then calls
    /// ExtractOperableItems on the input list and one of the four operations on the list that call
    /// returns.
    /// </summary>
    public interface IDatabaseOperations {
        void SetConnection(IDatabaseConnection connection);
        void SetEncryptionMethods(Func<string, string> encrypt, Func<string, string> decrypt);
        DatabaseOperationResult Select(List<object> dataItems);
        DatabaseOperationResult Insert(List<object> dataItems);
        DatabaseOperationResult Update(List<object> dataItems);
        DatabaseOperationResult Delete(List<object> dataItems);
        List<object> ExtractOperableItems(List<object> objects);
    }

    public class DatabaseOperationResult {
        /// <summary>
        /// This constructor leaves Exception and Sql null.
        /// </summary>
        public DatabaseOperationResult(bool success) { Success = success; }
        public DatabaseOperationResult(bool success, Exception exception, string sql) : this(success) {
            Exception = exception;
            Sql = sql;
        }
        public bool Success { get; }
        public Exception Exception { get; }
        public string Sql { get; }
    }

    public static class SplitItemsByFormtype {
        /// <summary>
        /// Splits the list, in order, into lists of size items, with the last one shorter: 5 items
        /// by 2 give sizes 2, 2 and 1. An empty list gives an empty list, and a size below 1 throws
        /// ArgumentOutOfRangeException from Chunk.
        /// </summary>
        public static List<List<T>> ChunkBy<T>(List<T> items, int size) {
            return items.Chunk(size).Select(chunk => chunk.ToList()).ToList();
        }
    }

    public interface IFireFormPayer {
        string TinNumber { get; }
        string Name { get; }
        string StreetAddress { get; }
        string Country { get; }
        string State { get; }
        string City { get; }
        string PostalCode { get; }
        string PhoneNumber { get; }
        string Email { get; }
    }

    public interface IFireFormPayerNames {
        string FirstName { get; }
        string LastName { get; }
    }

    public interface IFireFormRecipient {
        string TinNumber { get; }
        string FirstName { get; }
        string LastName { get; }
        string MiddleName { get; }
        string Suffix { get; }
        string StreetAddress1 { get; }
        string Country { get; }
        string State { get; }
        string City { get; }
        string PostalCode { get; }
        string PhoneNumber { get; }
        string Email { get; }
    }

    public interface IFireFormRecipientBusinessName {
        string BusinessName { get; }
    }
}
