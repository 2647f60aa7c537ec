/*
 * Ordered access levels for apps and for app code, each starting at NoAccess with implicit values
 * 0 to 4; EnumMember supplies spaced labels.
 */
using System.Runtime.Serialization;

namespace TorteVan.Worksheets.WebApi.Models
{
    public enum AppAccessLevels
    {
        [EnumMember(Value = "No Access")]
        NoAccess,
        Reader,
        Writer,
        Manager,
        [EnumMember(Value="Top Manager")]
        TopManager
    }

    public enum CodeAppAccessLevels
    {
        [EnumMember(Value = "No Access")]
        NoAccess,
        Read,
        Experiment,
        Write,
        Admin
    }
}
