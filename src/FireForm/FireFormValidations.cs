// The parts of the FireForm host's shared library FireFormValidations that the W-3 form uses.

namespace FireFormValidations {
    public class ValidatorResult {
        public ValidatorResult(bool isValid, string message, string field) {
            IsValid = isValid;
            Message = message;
            Field = field;
        }
        public bool IsValid { get; }
        public string Message { get; }
        public string Field { get; }
    }

    public class ValidationResult {
        public ValidationResult(long id, bool isValid, string json) {
            Id = id;
            IsValid = isValid;
            Json = json;
        }
        public long Id { get; }
        public bool IsValid { get; }
        public string Json { get; }
    }
}
