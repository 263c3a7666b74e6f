// Does the FireForm host's part for the W-3 form and no more: finds the form in its assembly by the host's
// attributes, joins its operations class to SQL Server and runs one command on it.
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FireFormInterfaces;
using FireFormPDF;

namespace Example
{
    /// <summary>
    /// Transaction is always null, so the operations class gets no transaction from the host.
    /// </summary>
    class DatabaseConnection : IDatabaseConnection
    {
        public DatabaseConnection(SqlConnection connection)
        {
            Connection = connection;
        }
        public SqlConnection Connection { get; }
        public SqlTransaction Transaction => null;
    }

    public static class Program
    {
        // Settings: the connection string, and the text that the AES key for the employer ID is made from.
        static string Setting(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }
        /// <summary>
        /// SHA-256 turns the setting's UTF-8 text, of any length, into exactly 32 bytes, which
        /// makes an AES-256 key; only the same text can read back what Encrypt wrote.
        /// </summary>
        static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes(Setting("W3_ENCRYPTION_KEY", "W-3 example key")));

        /// <summary>
        /// Null stays null. Each call gets a fresh random 16-byte IV, so equal texts encrypt
        /// differently. The result is base64 of the IV followed by the CBC ciphertext with PKCS7
        /// padding, so a 5-byte text pads to 16 bytes, which makes 32 bytes in all and 44
        /// characters.
        /// </summary>
        static string Encrypt(string text)
        {
            if (text == null)
            {
                return null;
            }
            using var aes = Aes.Create();
            aes.Key = Key;
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
        }
        /// <summary>
        /// Reverses Encrypt: the first 16 bytes are the IV and the rest is ciphertext. Null and
        /// empty come back unchanged; any other text not made with this key throws.
        /// </summary>
        static string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var bytes = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }

        public static int Main(string[] args)
        {
            // Exit codes are 2 for usage, 1 for a failure and 0 for success.
            if (args.Length < 2 || !new[] { "insert", "update", "select", "delete" }.Contains(args[0]))
            {
                Console.Error.WriteLine("usage: Example insert FILE | update FILE | select ID... | delete ID...");
                return 2;
            }
            try
            {
                // Single throws unless exactly one type carries DataObject, FormType "W-3" and
                // FormYear 2026; that exception, like every exception below, ends in the catch
                // with exit code 1.
                var formType = Assembly.Load("Forms2026_W-3").GetTypes().Single(type =>
                    type.GetCustomAttribute<DataObjectAttribute>() != null
                    && type.GetCustomAttribute<FormTypeAttribute>()?.FormType == "W-3"
                    && type.GetCustomAttribute<FormYearAttribute>()?.FormYear == 2026);
                // The class named by the form's DataOperationClassAttribute is created with its
                // parameterless constructor.
                var operations = (IDatabaseOperations)Activator.CreateInstance(formType.GetCustomAttribute<DataOperationClassAttribute>().OperationClass);
                using var connection = new SqlConnection(Setting("W3_CONNECTION_STRING", "Data Source=127.0.0.1,1433;User ID=w3;Password=w3"));
                operations.SetConnection(new DatabaseConnection(connection));
                operations.SetEncryptionMethods(Encrypt, Decrypt);

                // insert and update read a JSON array and make one form instance per element;
                // select and delete make a bare form instance per argument with only Id set. The
                // command runs on the list that ExtractOperableItems returns, and the count below
                // reports that list.
                var records = operations.ExtractOperableItems(args[0] is "insert" or "update"
                    ? JsonSerializer.Deserialize<JsonElement[]>(File.ReadAllText(args[1])).Select(element => element.Deserialize(formType)).ToList()
                    : args.Skip(1).Select(id =>
                    {
                        var record = (IId)Activator.CreateInstance(formType);
                        // Parsing uses the invariant culture: "42" gives Id 42, while "4.2" or a
                        // value beyond the range of long throws into the catch.
                        record.Id = long.Parse(id, CultureInfo.InvariantCulture);
                        return (object)record;
                    }).ToList());
                // Other commands were rejected above, so the default arm is delete.
                var result = args[0] switch
                {
                    "insert" => operations.Insert(records),
                    "update" => operations.Update(records),
                    "select" => operations.Select(records),
                    _ => operations.Delete(records),
                };
                if (!result.Success)
                {
                    Console.WriteLine($"{args[0]} failed: {result.Exception?.Message}");
                    return 1;
                }
                Console.WriteLine($"{args[0]} of {records.Count} W-3 record(s) succeeded");
                if (args[0] == "select")
                {
                    foreach (var record in records)
                    {
                        Console.WriteLine($"W-3 {((IId)record).Id}:");
                        // ToFieldData is found by name through reflection. Decimals print in the
                        // invariant culture, and null or an unknown FieldData kind prints an empty
                        // value.
                        foreach (var field in (List<FieldData>)formType.GetMethod("ToFieldData").Invoke(record, null))
                        {
                            var value = field switch
                            {
                                FieldDataString text => text.Value,
                                FieldDataDecimal number => number.Value?.ToString(CultureInfo.InvariantCulture),
                                FieldDataBool flag => flag.Value?.ToString(),
                                _ => null,
                            };
                            Console.WriteLine($"{field.Name} = {value}");
                        }
                        Console.WriteLine($"Validate(): {((IFormValidation)record).Validate().Json}");
                    }
                }
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine($"{args[0]} failed: {exception.Message}");
                return 1;
            }
        }
    }
}
