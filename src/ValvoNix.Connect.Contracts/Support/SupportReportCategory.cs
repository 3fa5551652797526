/*
 * Lists the categories a support report can be filed under, read and written as JSON through a
 * custom string enum converter.
 */
using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts.Support;

[JsonConverter(typeof(ValvoNix.Connect.Contracts.Serialization.StrictJsonStringEnumConverter<SupportReportCategory>))]
public enum SupportReportCategory
{
 Connection,
 SignIn,
 PageDisplay,
 Navigation,
 Update,
 Other,
}
