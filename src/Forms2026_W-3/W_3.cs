/*
 * Holds the data for a 2026 W-3 form in nullable properties, checks it, and flattens it into named
 * field values. Most string properties cap their length through Truncate when set and again when
 * read, and the constructor presets the employer country to US. Validate empties the shared
 * _formErrors list, then runs three sets of checks: payer checks and recipient checks, each only
 * when the instance also implements the matching payer or recipient interface, and then
 * FormValidation. It folds the collected ValidatorResult entries into one JSON-like string, which
 * it returns in a ValidationResult keyed by Id. ToFieldData lists every stored and computed value
 * under a name ending in '#'.
 */
using System;
using FireFormCode;
using FireFormInterfaces;
using FireFormInterfaces.Forms2026;
using System.Collections.Generic;
using RalriTo.Forms2026;
using System.Linq;
using FireFormPDF;
using FireFormValidations;

namespace RalriTo.Forms2026 {
    /// <summary>
    /// Class-level attributes that tag the class with year 2026 and form type W-3, and that tie it
    /// to W_3_DatabaseOperations through DataOperationClass.
    /// </summary>
    [FormYear(2026)]
    [FormType("W-3")]
    [DataObject()]
    [DataOperationClass(typeof(W_3_DatabaseOperations))]
    public class W_3 : IW_3, IId, IFormValidation {
        /// <summary>
        /// Returns a new list built from StateFiling, so callers can change their copy without
        /// touching the shared static array. With the array as declared, the list is empty.
        /// </summary>
        public List<string> StateFilingList() {
            return new List<string>(StateFiling);
        }
        /// <summary>
        /// Static and shared by every instance. It is only exposed through the copy made in
        /// StateFilingList.
        /// </summary>
        static readonly string[] StateFiling = {
        };

        /// <summary>
        /// Validation results gathered by ValidateTrue/ValidateFalse during one Validate call.
        /// Validate clears this list at its start, so calling it more than once does not pile up
        /// stale errors.
        /// </summary>
        List<ValidatorResult> _formErrors = new List<ValidatorResult>();
        /// <summary>
        /// Field keys that count as payer fields. Validate marks isPayerValid false when an invalid
        /// result's field is in this set.
        /// </summary>
        HashSet<string> _payerFields = new HashSet<string>();
        /// <summary>
        /// Field keys that count as recipient fields. Validate reads this set the same way to
        /// decide isRecipientValid.
        /// </summary>
        HashSet<string> _recipientFields = new HashSet<string>();

        /// <summary>
        /// Presets the employer country to "US". The setter still applies its 2-character Truncate
        /// limit.
        /// </summary>
        public W_3() {
            Employers_country_ = "US";
        }

        public Int64 Id { get; set; }
        public string Control_number_ { get; set; }
        string _Payer_email_;
        /// <summary>
        /// Pattern for the capped string properties below: the value goes through Truncate(50) when
        /// stored and again when read. The ?. operator keeps null as null instead of calling
        /// Truncate on it. Each property uses its own limit, for example 5 for Total_number_W2_ and
        /// 70 for Employers_address_1_.
        /// </summary>
        public string Payer_email_ { get { return _Payer_email_?.Truncate(50); } set { _Payer_email_ = value?.Truncate(50); } }
        string _Select_Payer_;
        public string Select_Payer_ { get { return _Select_Payer_?.Truncate(20); } set { _Select_Payer_ = value?.Truncate(20); } }
        string _Total_number_W2_;
        public string Total_number_W2_ { get { return _Total_number_W2_?.Truncate(5); } set { _Total_number_W2_ = value?.Truncate(5); } }
        string _Payer_phone_;
        public string Payer_phone_ { get { return _Payer_phone_?.Truncate(14); } set { _Payer_phone_ = value?.Truncate(14); } }
        string _Establishment_number_;
        public string Establishment_number_ { get { return _Establishment_number_?.Truncate(4); } set { _Establishment_number_ = value?.Truncate(4); } }
        /// <summary>
        /// The money amounts are nullable decimals with no length cap or range check in this class.
        /// ToFieldData passes them on as FieldDataDecimal, null included.
        /// </summary>
        public decimal? Wages_tips_other_ { get; set; }
        public decimal? Federal_tax_withheld_ { get; set; }
        public decimal? Social_security_wages_ { get; set; }
        public decimal? Social_security_withheld_ { get; set; }
        public decimal? Medicare_wages_tips_ { get; set; }
        public decimal? Medicare_tax_withheld_ { get; set; }
        public decimal? Social_security_tips_ { get; set; }
        public decimal? Allocated_tips_ { get; set; }
        public decimal? Dependent_care_benefits_ { get; set; }
        public decimal? Nonqualified_457_ { get; set; }
        public decimal? Deferred_compensation_ { get; set; }
        string _Other_EIN_;
        public string Other_EIN_ { get { return _Other_EIN_?.Truncate(10); } set { _Other_EIN_ = value?.Truncate(10); } }
        /// <summary>
        /// Unlike its neighbours, this string property and State_ have no backing field and no
        /// Truncate cap, so any length is stored and exported.
        /// </summary>
        public string thirdparty_sick_pay_ { get; set; }
        public string State_ { get; set; }
        string _Employers_state_ID_;
        public string Employers_state_ID_ { get { return _Employers_state_ID_?.Truncate(20); } set { _Employers_state_ID_ = value?.Truncate(20); } }
        public decimal? Income_tax_withheld_ { get; set; }
        public decimal? State_wages_tips_ { get; set; }
        public decimal? State_income_tax_ { get; set; }
        public decimal? Local_wages_tips_ { get; set; }
        public decimal? Local_income_tips_ { get; set; }
        string _Employers_contact_person_;
        public string Employers_contact_person_ { get { return _Employers_contact_person_?.Truncate(40); } set { _Employers_contact_person_ = value?.Truncate(40); } }
        string _Employers_telephone_;
        public string Employers_telephone_ { get { return _Employers_telephone_?.Truncate(15); } set { _Employers_telephone_ = value?.Truncate(15); } }
        string _Employers_fax_number_;
        public string Employers_fax_number_ { get { return _Employers_fax_number_?.Truncate(15); } set { _Employers_fax_number_ = value?.Truncate(15); } }
        string _Employers_email_address_;
        public string Employers_email_address_ { get { return _Employers_email_address_?.Truncate(40); } set { _Employers_email_address_ = value?.Truncate(40); } }
        string _Employer_ID_number_;
        public string Employer_ID_number_ { get { return _Employer_ID_number_?.Truncate(10); } set { _Employer_ID_number_ = value?.Truncate(10); } }
        string _Employers_name_1_;
        public string Employers_name_1_ { get { return _Employers_name_1_?.Truncate(57); } set { _Employers_name_1_ = value?.Truncate(57); } }
        string _Employers_code_;
        public string Employers_code_ { get { return _Employers_code_?.Truncate(15); } set { _Employers_code_ = value?.Truncate(15); } }
        string _Employers_country_;
        /// <summary>
        /// The 2-character cap means a value like "USA" is stored as whatever Truncate(2) leaves.
        /// The constructor's "US" default goes through this same setter.
        /// </summary>
        public string Employers_country_ { get { return _Employers_country_?.Truncate(2); } set { _Employers_country_ = value?.Truncate(2); } }
        string _Employers_state_;
        public string Employers_state_ { get { return _Employers_state_?.Truncate(15); } set { _Employers_state_ = value?.Truncate(15); } }
        string _Employers_city_;
        public string Employers_city_ { get { return _Employers_city_?.Truncate(22); } set { _Employers_city_ = value?.Truncate(22); } }
        string _Employers_address_2_;
        public string Employers_address_2_ { get { return _Employers_address_2_?.Truncate(40); } set { _Employers_address_2_ = value?.Truncate(40); } }
        string _Employers_address_1_;
        public string Employers_address_1_ { get { return _Employers_address_1_?.Truncate(70); } set { _Employers_address_1_ = value?.Truncate(70); } }
        string _Employers_name_2_;
        public string Employers_name_2_ { get { return _Employers_name_2_?.Truncate(57); } set { _Employers_name_2_ = value?.Truncate(57); } }
        /// <summary>
        /// Computed on every read from the current city, state, code and country values, so it is
        /// never stored and always reflects the latest edits. The values are read through their
        /// truncating getters before CityStateZipCountryFormatter.Format() combines them.
        /// </summary>
        public string Employers_City_State_Zip_ => new CityStateZipCountryFormatter {
            City = Employers_city_,
            State = Employers_state_,
            Zip = Employers_code_,
            Country = Employers_country_,
        }.Format();
        /// <summary>
        /// Nullable flags. Null means the box was never set, which is kept apart from false all the
        /// way into FieldDataBool.
        /// </summary>
        public bool? Third_party_sickpay_ { get; set; }
        /// <summary>
        /// Names that would begin with a digit take a leading underscore to be valid C#
        /// identifiers. ToFieldData exports this one as "941_#".
        /// </summary>
        public bool? _941_ { get; set; }
        public bool? Ct_1_ { get; set; }
        public bool? Military_ { get; set; }
        public bool? Hshld_emp_ { get; set; }
        public bool? _943_ { get; set; }
        public bool? _944_ { get; set; }
        public bool? Medicare_govt_emp_ { get; set; }
        public bool? None_apply_ { get; set; }
        public bool? State_local_non_501c_ { get; set; }
        public bool? _501c_non_govt_ { get; set; }
        public bool? State_local_501c_ { get; set; }
        public bool? Federal_govt_ { get; set; }

        /// <summary>
        /// Turns a payer interface member name into the field key stored in each ValidatorResult.
        /// PayerValidation passes nameof(...) values through it.
        /// </summary>
        private string PayerToField(string payerFieldName) {
            return "";
        }
        /// <summary>
        /// Recipient counterpart of PayerToField. RecipientValidation uses it to build field keys.
        /// </summary>
        private string RecipientToField(string recipientFieldName) {
            return "";
        }

        /// <summary>
        /// Builds the result in three steps: gather errors, group invalid ones by field, then write
        /// JSON-style pairs. The object is not escaped or parsed; it is put together by string
        /// joins.
        /// </summary>
        public ValidationResult Validate() {
            // Must come first. Without it, results from an earlier Validate call would be reported
            // again.
            _formErrors.Clear();

            // The pattern match runs payer checks only when this instance also implements
            // IFireFormPayer. The bound variable lets the checks read the payer members through
            // that interface.
            if (this is IFireFormPayer payer) {
                PayerValidation(payer);
            }

            if (this is IFireFormRecipient recipient) {
                RecipientValidation(recipient);
            }

            // Runs after the payer and recipient checks, so any form-level results are appended
            // last to the same _formErrors list.
            FormValidation();

            // isValid starts true and flips only when at least one invalid result exists. With an
            // empty _formErrors list the method returns valid with the body "{  }".
            bool isValid = true;
            bool isPayerValid = true;
            bool isRecipientValid = true;
            var jsonObjects = new List<string>();
            // Collects each distinct message across all fields. It feeds the summary "form" entry.
            var formHashSet = new HashSet<string>();

            // Keeps only results with IsValid false and groups them by Field. Results from
            // ValidateTrue/ValidateFalse are always created invalid, so in practice every
            // collected result is kept.
            var errGroup = _formErrors.Where(q => !q.IsValid)
                                       .GroupBy(q => q.Field, (key, g) => new {
                                           field = key,
                                           validators = g.ToList()
                                       });

            foreach (var errorField in errGroup) {
                isValid = false;
                var msgs = new List<string>();
                // Messages are deduplicated twice: Distinct() removes equal ValidatorResult
                // objects, and msgs.Contains removes repeated text. Example: results (X,"This
                // field is required.") twice and (X,"Please enter a valid City.") once give X the
                // value "This field is required.|Please enter a valid City.".
                foreach (var validator in errorField.validators.Distinct()) {
                    if (!msgs.Contains(validator.Message)) {
                        msgs.Add(validator.Message);
                    }
                    formHashSet.Add(validator.Message);
                }
                // Joins one field's distinct messages with "|", keeping the order in which each
                // message first appeared for that field.
                var fieldMessage = string.Join("|", msgs);

                // A field can be in both sets, in which case it clears both flags.
                if (_payerFields.Contains(errorField.field)) {
                    isPayerValid = false;
                }
                if (_recipientFields.Contains(errorField.field)) {
                    isRecipientValid = false;
                }
                // Each field becomes one "field":"messages" pair. Message text is inserted as is,
                // without JSON escaping.
                jsonObjects.Add($"\"{errorField.field}\":\"{fieldMessage}\"");
            }

            // The payer and recipient flags appear only when false. A valid section adds no key,
            // so readers should treat a missing key as valid.
            if (!isPayerValid) {
                jsonObjects.Add("\"isPayerValid\":\"false\"");
            }

            if (!isRecipientValid) {
                jsonObjects.Add("\"isRecipientValid\":\"false\"");
            }

            // Summary of every distinct message across all fields, in set enumeration order. It is
            // omitted when empty, which happens only when no invalid result was collected.
            string message = string.Join("|", formHashSet);
            if (message.Length > 0) {
                jsonObjects.Add($"\"form\":\"{message}\"");
            }

            // Example output for one required-field error on a field keyed "X": { "X":"This field
            // is required.", "form":"This field is required." }.
            string json = "{ " + string.Join(", ", jsonObjects) + " }";

            // Id links the result back to the stored record. isValid and json come from the
            // grouping above.
            return new ValidationResult(Id, isValid, json);
        }

        void FormValidation() {
        }
        /// <summary>
        /// Each ValidateTrue call states the error condition, so true means invalid. Checks are
        /// independent rather than early-exit, so one field can collect several messages. For
        /// example, an empty TIN adds "This field is required." and may also add name errors.
        /// </summary>
        void PayerValidation(IFireFormPayer payer) {
            ValidateTrue(payer.TinNumber.IsEmpty(), "This field is required.", fields: PayerToField(nameof(payer.TinNumber)));
            if (this is IFireFormPayerNames payerNames) {
                ValidateTrue(payer.Name.IsEmpty() && payer.TinNumber.IsMatch(@"^\d{2}-\d{7}$"), "Payer's business or entity name is required when TIN type is EIN.", fields: PayerToField(nameof(payer.Name)));
                ValidateTrue(payer.Name.IsEmpty() && !payer.TinNumber.IsMatch(@"^\d{2}-\d{7}$") && !payer.TinNumber.IsMatch(@"^\d{3}-\d{2}-\d{4}$"), "Payer's business or entity name is required.", fields: PayerToField(nameof(payer.Name)));
                ValidateTrue(payerNames.FirstName.IsEmpty() && payer.TinNumber.IsMatch(@"^\d{3}-\d{2}-\d{4}$"), "Payer's first name is required if TIN type is SSN.", fields: PayerToField(nameof(payerNames.FirstName)));
                ValidateTrue(payerNames.LastName.IsEmpty() && payer.TinNumber.IsMatch(@"^\d{3}-\d{2}-\d{4}$"), "Payer’s last name is required if TIN type is SSN.", fields: PayerToField(nameof(payerNames.LastName)));
            } else {
                // Without the split-name interface, Name is required whatever the TIN looks like.
                ValidateTrue(payer.Name.IsEmpty(), "Payer's name is required.", fields: PayerToField(nameof(payer.Name)));
            }
            // Checks Name characters only when Name is present: letters, digits, comma, period,
            // ampersand, apostrophe, hyphen and space. "^$" lets an empty string through, so the
            // required check above stays the only one that fires on blanks.
            ValidateTrue(!(payer.Name.IsEmpty()) && !(payer.Name.IsMatch(@"^[a-zA-Z0-9,.&'\- ]*$|^$")), "Payer name may only contain A-Z, 0-9, hyphens, apostrophes, period, comma, and ampersand.", fields: PayerToField(nameof(payer.Name)));
            ValidateTrue(payer.StreetAddress.IsEmpty(), "This field is required.", fields: PayerToField(nameof(payer.StreetAddress)));
            // Trims the address and rejects one made only of zeros, such as "000". An address like
            // "0 Main" passes, because the whole trimmed string must be zeros to fail.
            ValidateTrue(!(payer.StreetAddress.IsEmpty()) && payer.StreetAddress.Trim().IsMatch(@"^[0]+$"), "Please enter a valid Address.", fields: PayerToField(nameof(payer.StreetAddress)));
            ValidateTrue(payer.Country.IsEmpty(), "This field is required.", fields: PayerToField(nameof(payer.Country)));
            // The payer country must match exactly "US". Any other present value adds an error,
            // and an empty value is caught only by the required check above.
            ValidateTrue(!(payer.Country.IsEmpty()) && !(payer.Country.IsMatch(@"^(US)$")), "Only US is accepted for Payer country.", fields: PayerToField(nameof(payer.Country)));
            ValidateTrue(payer.State.IsEmpty(), "This field is required.", fields: PayerToField(nameof(payer.State)));
            // Accepts the listed two-letter codes, which include DC, territories and military
            // codes such as AA/AE/AP. A present value outside the list fails.
            ValidateTrue(!(payer.State.IsEmpty()) && !(payer.State.IsMatch(@"^(AL|AK|AZ|AR|CA|CO|CT|DE|DC|FL|GA|HI|ID|IL|IN|IA|KS|KY|LA|ME|MD|MA|MI|MN|MS|MO|MT|NE|NV|NH|NJ|NM|NY|NC|ND|OH|OK|OR|PA|RI|SC|SD|TN|TX|UT|VT|VA|WA|WV|WI|WY|AS|GU|PR|VI|AA|AE|AP|FM|MP|MH|PW)$")), "Please enter a valid state code.", fields: PayerToField(nameof(payer.State)));
            ValidateTrue(payer.City.IsEmpty(), "This field is required.", fields: PayerToField(nameof(payer.City)));
            // City is trimmed first, so leading or trailing spaces do not affect the character
            // check.
            ValidateTrue(!(payer.City.IsEmpty()) && !(payer.City.Trim().IsMatch(@"^[a-zA-Z0-9,.&'\- ]*$|^$")), "Please enter a valid City.", fields: PayerToField(nameof(payer.City)));
            ValidateTrue(payer.PostalCode.IsEmpty(), "This field is required.", fields: PayerToField(nameof(payer.PostalCode)));
            // For I_1042_S forms the ZIP format check is skipped, though PostalCode is still
            // required. Elsewhere "12345", "123456789" and "12345-6789" pass and "1234" fails.
            if (!(this is I_1042_S)) {
                ValidateTrue(!(payer.PostalCode.IsEmpty()) && !(payer.PostalCode.IsMatch(@"^(\d{5})$|^(\d{9})$|^(\d{5})-(\d{4})$")), "Please enter a valid ZIP code.", fields: PayerToField(nameof(payer.PostalCode)));
            }
            // Applies the US/CA phone pattern only when the payer country is empty, US or CA. The
            // pattern accepts an optional parenthesized area code with optional hyphens or spaces,
            // so "(212) 345-6789" passes. It rejects area codes of 000, exchanges of 000, the nine
            // repeated-digit numbers such as 111-111-1111, and the sequences 123-456-7890 and
            // 987-654-3210.
            ValidateTrue(!(payer.PhoneNumber.IsEmpty()) && ((payer.Country.IsEmpty() || payer.Country.IsEqual("US") || payer.Country.IsEqual("CA")) && !(payer.PhoneNumber.IsMatch(@"^(?!\(?111\)?-? *(111)-? *-?(1111))(?!\(?222\)?-? *(222)-? *-?(2222))(?!\(?333\)?-? *(333)-? *-?(3333))(?!\(?444\)?-? *(444)-? *-?(4444))(?!\(?555\)?-? *(555)-? *-?(5555))(?!\(?666\)?-? *(666)-? *-?(6666))(?!\(?777\)?-? *(777)-? *-?(7777))(?!\(?888\)?-? *(888)-? *-?(8888))(?!\(?999\)?-? *(999)-? *-?(9999))(?!\(?987\)?-? *(654)-? *-?(3210))(?!\(?123\)?-? *(456)-? *-?(7890))(?!\(?000\)?)\(?\d{3}\)?-? *(?!000)\d{3}-? *-?\d{4}$"))), "Please enter a valid phone number.", fields: PayerToField(nameof(payer.PhoneNumber)));
            // Checks only a present email. The part before @ allows the listed symbols, with at
            // most one '.', '-' or '+' between them. The part after @ needs at least one dot
            // followed by letters or digits.
            ValidateTrue(!(payer.Email.IsEmpty()) && !(payer.Email.IsMatch(@"^(([A-Za-z0-9~!#$%^&*_+{}|?’=/`](\.|-|\+){0,1})+[A-Za-z0-9~!#$%^&*_+{}|?’=/`]|[A-Za-z0-9])\@([A-Za-z0-9])+((-){0,1}[A-Za-z0-9]+)+((\.){1}[A-Za-z0-9]+)+$")), "Please enter a valid email.", fields: PayerToField(nameof(payer.Email)));
            // Each of the following blocks requires PhoneNumber only when this instance also
            // implements one of the listed form interfaces. The blocks differ only in the role
            // word in the message. An instance matching several blocks collects several messages
            // on the same field.
            if (this is I_1099_MISC || this is I_1099_NEC || this is I_1099_B || this is I_1099_DIV || this is I_1099_INT || this is I_1099_R || this is I_1099_G) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Payer Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is IW_2 || this is IW_2C || this is I_1094_C || this is I_1095_C)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Employer Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_1098_T || this is I_1099_S || this is I_1099_K)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Filer Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_1095_B || this is I_5498_QA)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Issuer Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_5498)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Trustee or Issuer Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_5498_SA || this is I_941)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Trustee Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_1098)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Lender Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_1099_C)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Creditor Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_1042_S)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Witholding Agent Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
            if ((this is I_940)) {
                ValidateTrue(payer.PhoneNumber.IsEmpty(), "Please enter a valid Employer Telephone no.", fields: PayerToField(nameof(payer.PhoneNumber)));
            }
        }
        void RecipientValidation(IFireFormRecipient recipient) {
            // 1095-B forms do not require a recipient TIN. All others do.
            if (!(this is I_1095_B)) {
                ValidateTrue(recipient.TinNumber.IsEmpty(), "This field is required.", fields: RecipientToField(nameof(recipient.TinNumber)));
            }
            // Checks FirstName characters before the name-presence rules, so a bad character is
            // reported even when other name rules also fail.
            ValidateTrue(!(recipient.FirstName.IsEmpty()) && !(recipient.FirstName.IsMatch(@"^[a-zA-Z0-9,.&'\- ]*$|^$")), "Recipient first name may only contain A-Z, 0-9, hyphens, apostrophes, period, comma, and ampersand.", fields: RecipientToField(nameof(recipient.FirstName)));

            // When the recipient has a business name, the TIN format decides the requirement. An
            // EIN-shaped TIN requires BusinessName, and an SSN-shaped TIN requires FirstName and
            // LastName.
            if (this is IFireFormRecipientBusinessName recipientNames) {
                ValidateTrue(recipientNames.BusinessName.IsEmpty() && recipient.TinNumber.IsMatch(@"^\d{2}-\d{7}$"), "Recipient's business or entity name is required when TIN type is EIN.", fields: RecipientToField(nameof(recipientNames.BusinessName)));
                ValidateTrue(recipient.FirstName.IsEmpty() && recipient.TinNumber.IsMatch(@"^\d{3}-\d{2}-\d{4}$"), "Recipient's first name is required if TIN type is SSN.", fields: RecipientToField(nameof(recipient.FirstName)));
                ValidateTrue(recipient.LastName.IsEmpty() && recipient.TinNumber.IsMatch(@"^\d{3}-\d{2}-\d{4}$"), "Recipient's last name is required if TIN type is SSN.", fields: RecipientToField(nameof(recipient.LastName)));
                // Covers TINs that match neither format, for example "123456789": the recipient
                // needs a business name or both first and last name. The fields array has three
                // keys, so ValidateTrue adds one result per key with the same message.
                ValidateTrue(recipientNames.BusinessName.IsEmpty() && (recipient.FirstName.IsEmpty() || recipient.LastName.IsEmpty()) && !(recipient.TinNumber.IsMatch(@"^\d{3}-\d{2}-\d{4}$")) && !(recipient.TinNumber.IsMatch(@"^\d{2}-\d{7}$")), "You must enter either both first and last name or business or entity name.", fields: new string[] { RecipientToField(nameof(recipient.FirstName)), RecipientToField(nameof(recipient.LastName)), RecipientToField(nameof(recipientNames.BusinessName)) });
            } else {
                // Without a business-name interface, LastName is always required and FirstName is
                // optional.
                ValidateTrue(recipient.LastName.IsEmpty(), "Recipient's last name is required.", fields: RecipientToField(nameof(recipient.LastName)));
            }
            ValidateTrue(!(recipient.LastName.IsEmpty()) && !(recipient.LastName.IsMatch(@"^[a-zA-Z0-9,.&'\- ]*$|^$")), "Recipient last name may only contain A-Z, 0-9, hyphens, apostrophes, period, comma, and ampersand.", fields: RecipientToField(nameof(recipient.LastName)));
            // MiddleName may hold letters only. The pattern has no length limit, so the length is
            // bounded only by what the recipient type allows.
            ValidateTrue(!(recipient.MiddleName.IsEmpty()) && !(recipient.MiddleName.IsMatch(@"^[a-zA-Z]*$|^$")), "Recipient's Middle Initial may only contain 1 alpha character.", fields: RecipientToField(nameof(recipient.MiddleName)));
            ValidateTrue(!(recipient.Suffix.IsEmpty()) && !(recipient.Suffix.IsMatch(@"^[a-zA-Z0-9,.&'\- ]*$|^$")), "Recipient suffix may only contain A-Z, 0-9, hyphens, apostrophes, period, comma, and ampersand.", fields: RecipientToField(nameof(recipient.Suffix)));
            ValidateTrue(recipient.StreetAddress1.IsEmpty(), "This field is required.", fields: RecipientToField(nameof(recipient.StreetAddress1)));
            ValidateTrue(!(recipient.StreetAddress1.IsEmpty()) && recipient.StreetAddress1.Trim().IsMatch(@"^[0]+$"), "Please enter a valid Address.", fields: RecipientToField(nameof(recipient.StreetAddress1)));
            ValidateTrue(recipient.Country.IsEmpty(), "This field is required.", fields: RecipientToField(nameof(recipient.Country)));
            // Accepts only the listed two-letter country codes. Empty is handled by the required
            // check above, not here.
            ValidateTrue(!(recipient.Country.IsEmpty()) && !(recipient.Country.IsMatch(@"^(AF|AX|AL|AG|AQ|AN|AO|AV|AY|AC|AR|AM|AA|AT|AS|AU|AJ|BF|BA|FQ|BG|BB|BO|BE|BH|BN|BD|BT|BL|BK|BC|BV|BR|IO|VI|BX|BU|UV|BM|BY|CB|CM|CA|CV|CJ|CT|CD|CI|CH|KT|IP|CK|CO|CN|CF|CG|CW|CR|CS|IV|HR|CU|UC|CY|EZ|DA|DX|DJ|DO|DR|TT|EC|EG|ES|EK|ER|EN|ET|FK|FO|FM|FJ|FI|FR|FP|FS|GB|GA|GG|GM|GH|GI|GR|GL|GJ|GQ|GT|GK|GV|PU|GY|HA|HM|VT|HO|HK|HQ|HU|IC|IN|ID|IR|IZ|EI|IS|IT|JM|JN|JA|DQ|JE|JQ|JO|KZ|KE|KQ|KR|KN|KS|KV|KU|KG|LA|LG|LE|LT|LI|LY|LS|LH|LU|MC|MK|MA|MI|MY|MV|ML|MT|IM|RM|MR|MP|MF|MX|MQ|MD|MN|MG|MJ|MH|MO|MZ|WA|NR|BQ|NP|NL|NC|NZ|NU|NG|NI|NE|NF|CQ|NO|MU|OC|PK|PS|LQ|PM|PP|PF|PA|PE|RP|PC|PL|PO|RQ|QA|RO|RS|RW|TB|RN|WS|SM|TP|SA|SG|RI|SE|SL|SN|NN|LO|SI|BP|SO|SF|SX|SP|PG|CE|SH|SC|ST|SB|VC|SU|NS|SV|WZ|SW|SZ|SY|TW|TI|TZ|TH|TO|TL|TN|TD|TS|TU|TX|TK|TV|UG|UP|AE|UK|US|UY|UZ|NH|VE|VM|VQ|WQ|WF|WI|YM|ZA|ZI|OD)$")), "Please enter a valid country code.", fields: RecipientToField(nameof(recipient.Country)));
            // State is required for every country. Its code list is checked only for US recipients
            // on the next line.
            ValidateTrue(recipient.State.IsEmpty(), "This field is required.", fields: RecipientToField(nameof(recipient.State)));
            // A non-US recipient can hold any State text, because the state-code list applies only
            // when Country equals "US".
            ValidateTrue(!(recipient.Country.IsEmpty()) && recipient.Country.IsEqual("US") && (!(recipient.State.IsEmpty())) && !(recipient.State.IsMatch(@"^(AL|AK|AZ|AR|CA|CO|CT|DE|DC|FL|GA|HI|ID|IL|IN|IA|KS|KY|LA|ME|MD|MA|MI|MN|MS|MO|MT|NE|NV|NH|NJ|NM|NY|NC|ND|OH|OK|OR|PA|RI|SC|SD|TN|TX|UT|VT|VA|WA|WV|WI|WY|AS|GU|PR|VI|AA|AE|AP|FM|MP|MH|PW)$")), "Please enter a valid state code.", fields: RecipientToField(nameof(recipient.State)));
            ValidateTrue(recipient.City.IsEmpty(), "This field is required.", fields: RecipientToField(nameof(recipient.City)));
            ValidateTrue(!(recipient.City.IsEmpty()) && !(recipient.City.Trim().IsMatch(@"^[a-zA-Z0-9,.&'\- ]*$|^$")), "Please enter a valid City.", fields: RecipientToField(nameof(recipient.City)));
            ValidateTrue(recipient.PostalCode.IsEmpty(), "This field is required.", fields: RecipientToField(nameof(recipient.PostalCode)));
            if (!(this is I_1042_S)) {
                // ZIP format is enforced only for US recipients and not on I_1042_S forms. Other
                // countries' postal codes are only checked for presence.
                ValidateTrue(!(recipient.Country.IsEmpty()) && recipient.Country.IsEqual("US") && (!(recipient.PostalCode.IsEmpty())) && !(recipient.PostalCode.IsMatch(@"^(\d{5})$|^(\d{9})$|^(\d{5})-(\d{4})$")), "Please enter a valid ZIP code.", fields: RecipientToField(nameof(recipient.PostalCode)));
            }
            // Same US/CA phone rules as the payer check, used when the recipient country is empty,
            // US or CA.
            ValidateTrue(!(recipient.PhoneNumber.IsEmpty()) && ((recipient.Country.IsEmpty() || recipient.Country.IsEqual("US") || recipient.Country.IsEqual("CA")) && !(recipient.PhoneNumber.IsMatch(@"^(?!\(?111\)?-? *(111)-? *-?(1111))(?!\(?222\)?-? *(222)-? *-?(2222))(?!\(?333\)?-? *(333)-? *-?(3333))(?!\(?444\)?-? *(444)-? *-?(4444))(?!\(?555\)?-? *(555)-? *-?(5555))(?!\(?666\)?-? *(666)-? *-?(6666))(?!\(?777\)?-? *(777)-? *-?(7777))(?!\(?888\)?-? *(888)-? *-?(8888))(?!\(?999\)?-? *(999)-? *-?(9999))(?!\(?987\)?-? *(654)-? *-?(3210))(?!\(?123\)?-? *(456)-? *-?(7890))(?!\(?000\)?)\(?\d{3}\)?-? *(?!000)\d{3}-? *-?\d{4}$"))), "Please enter a valid phone number.", fields: RecipientToField(nameof(recipient.PhoneNumber)));
            // For other countries, or an empty country, the looser pattern allows "+" followed by
            // 1 to 19 digits, spaces, parentheses or hyphens, or 1 to 20 of those without "+". For
            // example, "+44 20 1234 5678" passes. An empty country runs both phone checks.
            ValidateTrue(!(recipient.PhoneNumber.IsEmpty()) && ((recipient.Country.IsEmpty() || (!(recipient.Country.IsEqual("US")) && !(recipient.Country.IsEqual("CA")))) && !(recipient.PhoneNumber.IsMatch(@"^([+][\d\s\(\)-]{1,19}|[\d\s\(\)-]{1,20})$"))), "Please enter a valid phone number.", fields: RecipientToField(nameof(recipient.PhoneNumber)));
            ValidateTrue(!(recipient.Email.IsEmpty()) && !(recipient.Email.IsMatch(@"^(([A-Za-z0-9~!#$%^&*_+{}|?’=/`](\.|-|\+){0,1})+[A-Za-z0-9~!#$%^&*_+{}|?’=/`]|[A-Za-z0-9])\@([A-Za-z0-9])+((-){0,1}[A-Za-z0-9]+)+((\.){1}[A-Za-z0-9]+)+$")), "Please enter a valid email.", fields: RecipientToField(nameof(recipient.Email)));
        }

        /// <summary>
        /// Records one invalid ValidatorResult per field name when the condition is true. With no
        /// field names nothing is recorded, even if the condition holds.
        /// </summary>
        private void ValidateTrue(bool trueExpression, string message, params string[] fields) {
            if (trueExpression) {
                foreach (var field in fields) {
                    _formErrors.Add(new ValidatorResult(false, message, field));
                }
            }
        }

        /// <summary>
        /// Reverse of ValidateTrue: records an error for each field name when the expression is
        /// false.
        /// </summary>
        private void ValidateFalse(bool falseExpression, string message, params string[] fields) {
            if (!falseExpression) {
                foreach (var field in fields) {
                    _formErrors.Add(new ValidatorResult(false, message, field));
                }
            }
        }

        /// <summary>
        /// Builds a fresh list on each call, in a fixed order that follows the property
        /// declarations. Names are the property name plus "#". String values come through the
        /// truncating getters, so exported text never exceeds each property's limit.
        /// </summary>
        public List<FieldData> ToFieldData() {
            List<FieldData> fields = new List<FieldData>();
            fields.Add(new FieldDataString { Name = "Control_number_#", Value = Control_number_ });
            fields.Add(new FieldDataString { Name = "Payer_email_#", Value = Payer_email_ });
            fields.Add(new FieldDataString { Name = "Select_Payer_#", Value = Select_Payer_ });
            fields.Add(new FieldDataString { Name = "Total_number_W2_#", Value = Total_number_W2_ });
            fields.Add(new FieldDataString { Name = "Payer_phone_#", Value = Payer_phone_ });
            fields.Add(new FieldDataString { Name = "Establishment_number_#", Value = Establishment_number_ });
            fields.Add(new FieldDataDecimal { Name = "Wages_tips_other_#", Value = Wages_tips_other_ });
            fields.Add(new FieldDataDecimal { Name = "Federal_tax_withheld_#", Value = Federal_tax_withheld_ });
            fields.Add(new FieldDataDecimal { Name = "Social_security_wages_#", Value = Social_security_wages_ });
            fields.Add(new FieldDataDecimal { Name = "Social_security_withheld_#", Value = Social_security_withheld_ });
            fields.Add(new FieldDataDecimal { Name = "Medicare_wages_tips_#", Value = Medicare_wages_tips_ });
            fields.Add(new FieldDataDecimal { Name = "Medicare_tax_withheld_#", Value = Medicare_tax_withheld_ });
            fields.Add(new FieldDataDecimal { Name = "Social_security_tips_#", Value = Social_security_tips_ });
            fields.Add(new FieldDataDecimal { Name = "Allocated_tips_#", Value = Allocated_tips_ });
            fields.Add(new FieldDataDecimal { Name = "Dependent_care_benefits_#", Value = Dependent_care_benefits_ });
            fields.Add(new FieldDataDecimal { Name = "Nonqualified_457_#", Value = Nonqualified_457_ });
            fields.Add(new FieldDataDecimal { Name = "Deferred_compensation_#", Value = Deferred_compensation_ });
            fields.Add(new FieldDataString { Name = "Other_EIN_#", Value = Other_EIN_ });
            fields.Add(new FieldDataString { Name = "thirdparty_sick_pay_#", Value = thirdparty_sick_pay_ });
            fields.Add(new FieldDataString { Name = "State_#", Value = State_ });
            fields.Add(new FieldDataString { Name = "Employers_state_ID_#", Value = Employers_state_ID_ });
            fields.Add(new FieldDataDecimal { Name = "Income_tax_withheld_#", Value = Income_tax_withheld_ });
            fields.Add(new FieldDataDecimal { Name = "State_wages_tips_#", Value = State_wages_tips_ });
            fields.Add(new FieldDataDecimal { Name = "State_income_tax_#", Value = State_income_tax_ });
            fields.Add(new FieldDataDecimal { Name = "Local_wages_tips_#", Value = Local_wages_tips_ });
            fields.Add(new FieldDataDecimal { Name = "Local_income_tips_#", Value = Local_income_tips_ });
            fields.Add(new FieldDataString { Name = "Employers_contact_person_#", Value = Employers_contact_person_ });
            fields.Add(new FieldDataString { Name = "Employers_telephone_#", Value = Employers_telephone_ });
            fields.Add(new FieldDataString { Name = "Employers_fax_number_#", Value = Employers_fax_number_ });
            fields.Add(new FieldDataString { Name = "Employers_email_address_#", Value = Employers_email_address_ });
            fields.Add(new FieldDataString { Name = "Employer_ID_number_#", Value = Employer_ID_number_ });
            fields.Add(new FieldDataString { Name = "Employers_name_1_#", Value = Employers_name_1_ });
            fields.Add(new FieldDataString { Name = "Employers_code_#", Value = Employers_code_ });
            fields.Add(new FieldDataString { Name = "Employers_country_#", Value = Employers_country_ });
            fields.Add(new FieldDataString { Name = "Employers_state_#", Value = Employers_state_ });
            fields.Add(new FieldDataString { Name = "Employers_city_#", Value = Employers_city_ });
            fields.Add(new FieldDataString { Name = "Employers_address_2_#", Value = Employers_address_2_ });
            fields.Add(new FieldDataString { Name = "Employers_address_1_#", Value = Employers_address_1_ });
            fields.Add(new FieldDataString { Name = "Employers_name_2_#", Value = Employers_name_2_ });
            // The computed city/state/zip line is exported next to its parts, both evaluated at
            // call time.
            fields.Add(new FieldDataString { Name = "Employers_City_State_Zip_#", Value = Employers_City_State_Zip_ });
            fields.Add(new FieldDataBool { Name = "Third_party_sickpay_#", Value = Third_party_sickpay_ });
            // The export name drops the C# leading underscore, giving "941_#", the same change
            // StripLeadingUnderscore makes.
            fields.Add(new FieldDataBool { Name = "941_#", Value = _941_ });
            fields.Add(new FieldDataBool { Name = "Ct_1_#", Value = Ct_1_ });
            fields.Add(new FieldDataBool { Name = "Military_#", Value = Military_ });
            fields.Add(new FieldDataBool { Name = "Hshld_emp_#", Value = Hshld_emp_ });
            fields.Add(new FieldDataBool { Name = "943_#", Value = _943_ });
            fields.Add(new FieldDataBool { Name = "944_#", Value = _944_ });
            fields.Add(new FieldDataBool { Name = "Medicare_govt_emp_#", Value = Medicare_govt_emp_ });
            fields.Add(new FieldDataBool { Name = "None_apply_#", Value = None_apply_ });
            fields.Add(new FieldDataBool { Name = "State_local_non_501c_#", Value = State_local_non_501c_ });
            fields.Add(new FieldDataBool { Name = "501c_non_govt_#", Value = _501c_non_govt_ });
            fields.Add(new FieldDataBool { Name = "State_local_501c_#", Value = State_local_501c_ });
            fields.Add(new FieldDataBool { Name = "Federal_govt_#", Value = Federal_govt_ });
            return fields;
        }

        /// <summary>
        /// Drops a leading underscore only when a digit follows it. "_941_" becomes "941_", while
        /// "_x" and "_" are returned unchanged because the second character is not a digit or does
        /// not exist.
        /// </summary>
        string StripLeadingUnderscore(string value) {
            if (value.Length >= 2 && value[0] == '_' && char.IsDigit(value[1])) {
                return value.Substring(1);
            }
            return value;
        }
    }
}
