// The parts of the FireForm host's shared library FireFormInterfaces.Forms2026 that the W-3 form uses.

namespace FireFormInterfaces.Forms2026 {
    /// <summary>
    /// Holds the W-3 record's fields as properties: Id, then text, amounts held as decimal? and
    /// flags held as bool?, so those fields can also hold no value. The names keep their trailing
    /// underscores as they stand.
    /// </summary>
    public interface IW_3 {
        /// <summary>
        /// Id has the same name and type as IId.Id, so a class that implements both interfaces
        /// needs only one property.
        /// </summary>
        long Id { get; set; }
        string Control_number_ { get; set; }
        string Payer_email_ { get; set; }
        string Select_Payer_ { get; set; }
        /// <summary>
        /// Total_number_W2_ is a string, not a number, unlike the amounts that follow it.
        /// </summary>
        string Total_number_W2_ { get; set; }
        string Payer_phone_ { get; set; }
        string Establishment_number_ { get; set; }
        /// <summary>
        /// Amounts are decimal?, so any of them can be null rather than zero.
        /// </summary>
        decimal? Wages_tips_other_ { get; set; }
        decimal? Federal_tax_withheld_ { get; set; }
        decimal? Social_security_wages_ { get; set; }
        decimal? Social_security_withheld_ { get; set; }
        decimal? Medicare_wages_tips_ { get; set; }
        decimal? Medicare_tax_withheld_ { get; set; }
        decimal? Social_security_tips_ { get; set; }
        decimal? Allocated_tips_ { get; set; }
        decimal? Dependent_care_benefits_ { get; set; }
        decimal? Nonqualified_457_ { get; set; }
        decimal? Deferred_compensation_ { get; set; }
        string Other_EIN_ { get; set; }
        /// <summary>
        /// thirdparty_sick_pay_ is text; Third_party_sickpay_, among the flags, is a separate bool?
        /// property.
        /// </summary>
        string thirdparty_sick_pay_ { get; set; }
        string State_ { get; set; }
        string Employers_state_ID_ { get; set; }
        decimal? Income_tax_withheld_ { get; set; }
        decimal? State_wages_tips_ { get; set; }
        decimal? State_income_tax_ { get; set; }
        decimal? Local_wages_tips_ { get; set; }
        decimal? Local_income_tips_ { get; set; }
        string Employers_contact_person_ { get; set; }
        string Employers_telephone_ { get; set; }
        string Employers_fax_number_ { get; set; }
        string Employers_email_address_ { get; set; }
        string Employer_ID_number_ { get; set; }
        string Employers_name_1_ { get; set; }
        string Employers_code_ { get; set; }
        string Employers_country_ { get; set; }
        string Employers_state_ { get; set; }
        string Employers_city_ { get; set; }
        string Employers_address_2_ { get; set; }
        string Employers_address_1_ { get; set; }
        string Employers_name_2_ { get; set; }
        /// <summary>
        /// Flags are bool? and so take three values: true, false or null.
        /// </summary>
        bool? Third_party_sickpay_ { get; set; }
        bool? _941_ { get; set; }
        bool? Ct_1_ { get; set; }
        bool? Military_ { get; set; }
        bool? Hshld_emp_ { get; set; }
        bool? _943_ { get; set; }
        bool? _944_ { get; set; }
        bool? Medicare_govt_emp_ { get; set; }
        bool? None_apply_ { get; set; }
        bool? State_local_non_501c_ { get; set; }
        bool? _501c_non_govt_ { get; set; }
        bool? State_local_501c_ { get; set; }
        bool? Federal_govt_ { get; set; }
    }

    /// <summary>
    /// These interfaces declare no members, so a class can implement any of them without adding
    /// code.
    /// </summary>
    public interface IW_2 { }
    public interface IW_2C { }
    public interface I_1042_S { }
    public interface I_1094_C { }
    public interface I_1095_B { }
    public interface I_1095_C { }
    public interface I_1098 { }
    public interface I_1098_T { }
    public interface I_1099_B { }
    public interface I_1099_C { }
    public interface I_1099_DIV { }
    public interface I_1099_G { }
    public interface I_1099_INT { }
    public interface I_1099_K { }
    public interface I_1099_MISC { }
    public interface I_1099_NEC { }
    public interface I_1099_R { }
    public interface I_1099_S { }
    public interface I_5498 { }
    public interface I_5498_QA { }
    public interface I_5498_SA { }
    public interface I_940 { }
    public interface I_941 { }
}
