// The parts of the FireForm host's shared library FireFormPDF that the W-3 form uses.

namespace FireFormPDF {
    public abstract class FieldData {
        public string Name { get; set; }
    }

    public class FieldDataString : FieldData {
        public string Value { get; set; }
    }

    public class FieldDataDecimal : FieldData {
        public decimal? Value { get; set; }
    }

    public class FieldDataBool : FieldData {
        public bool? Value { get; set; }
    }
}
