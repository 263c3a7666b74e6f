/*
 * Tests W_3 on its own, with no database. Validate reports the form's Id, its verdict and JSON,
 * and ToFieldData gives 53 PDF fields keyed by their "#"-suffixed names, including a formatted
 * city/state/zip line. The property setters cut values to field length. W_3_DatabaseOperations
 * keeps only W_3 items and refuses all four operations until SetConnection is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FireFormInterfaces;
using FireFormPDF;
using RalriTo.Forms2026;
using Xunit;

namespace Forms2026_W_3.Tests {
    public class W_3Tests {
        [Fact]
        public void Validate_returns_the_forms_id_and_verdict() {
            // A form with only an Id set counts as valid, and its JSON is "{  }" with two spaces.
            var result = new W_3 { Id = 42 }.Validate();

            Assert.Equal(42, result.Id);
            Assert.True(result.IsValid);
            Assert.Equal("{  }", result.Json);
        }

        [Fact]
        public void ToFieldData_gives_each_value_under_its_pdf_name() {
            var form = new W_3 { Control_number_ = "C-7", Wages_tips_other_ = 1234.50m, _941_ = true, Military_ = false };

            var fields = form.ToFieldData().ToDictionary(field => field.Name);

            // Unset fields are still present, with null values, which is why the count is 53 even
            // though only four values are set.
            Assert.Equal(53, fields.Count);
            Assert.Equal("C-7", ((FieldDataString)fields["Control_number_#"]).Value);
            Assert.Null(((FieldDataString)fields["Payer_email_#"]).Value);
            Assert.Equal(1234.50m, ((FieldDataDecimal)fields["Wages_tips_other_#"]).Value);
            Assert.True(((FieldDataBool)fields["941_#"]).Value);
            Assert.False(((FieldDataBool)fields["Military_#"]).Value);
            Assert.Null(((FieldDataBool)fields["943_#"]).Value);
            // Employers_country_ was never set, yet it reads "US", so that is the default.
            Assert.Equal("US", ((FieldDataString)fields["Employers_country_#"]).Value);
        }

        /// <summary>
        /// The US case drops the country and gives "Springfield, IL 62704". The CA case appends it
        /// after a comma and gives "Toronto, ON M5V 2T6, CA". This follows
        /// CityStateZipCountryFormatter.Format.
        /// </summary>
        [Theory]
        [InlineData("Springfield", "IL", "62704", "US", "Springfield, IL 62704")]
        [InlineData("Toronto", "ON", "M5V 2T6", "CA", "Toronto, ON M5V 2T6, CA")]
        public void ToFieldData_formats_the_employers_city_state_zip_line(string city, string state, string zip, string country, string expected) {
            var form = new W_3 { Employers_city_ = city, Employers_state_ = state, Employers_code_ = zip, Employers_country_ = country };

            var field = (FieldDataString)form.ToFieldData().Single(f => f.Name == "Employers_City_State_Zip_#");

            Assert.Equal(expected, field.Value);
        }

        [Fact]
        public void Setters_cut_values_to_their_field_lengths() {
            var form = new W_3 {
                Payer_email_ = new string('e', 60),
                Employers_country_ = "USA",
                Establishment_number_ = "1234",
                Employers_name_1_ = null,
            };

            // The 60-character email is cut to its 50-character limit, and "USA" is cut to two
            // characters.
            Assert.Equal(new string('e', 50), form.Payer_email_);
            Assert.Equal("US", form.Employers_country_);
            Assert.Equal("1234", form.Establishment_number_);
            // A null assigned to a truncating setter stays null rather than becoming an empty
            // string.
            Assert.Null(form.Employers_name_1_);
        }

        [Fact]
        public void ExtractOperableItems_keeps_only_the_W_3_items() {
            var first = new W_3 { Id = 1 };
            var second = new W_3 { Id = 2 };

            var items = new W_3_DatabaseOperations().ExtractOperableItems(new List<object> { first, "W-2", 3, second });

            // The string and the int are dropped, and the two forms keep their original order.
            Assert.Equal(new object[] { first, second }, items);
        }

        [Fact]
        public void Database_operations_need_SetConnection_first() {
            var operations = new W_3_DatabaseOperations();
            var items = new List<object> { new W_3 { Id = 1 } };
            // Select, Insert, Update and Delete are tried on the same unconnected object, and each
            // must throw a plain Exception with the same message.
            var calls = new Func<List<object>, DatabaseOperationResult>[] { operations.Select, operations.Insert, operations.Update, operations.Delete };

            foreach (var call in calls) {
                var error = Assert.Throws<Exception>(() => call(items));
                Assert.Equal("SetConnection must be called before other methods", error.Message);
            }
        }
    }
}
