/*
 * Carries an app's owner, names and display fields, plus two pairs of nullable access levels: one
 * pair for the app and one for public access, each split into an app level and a code level.
 */
namespace TorteVan.Worksheets.WebApi.Models
{
    public class AppInfo
    {
        public int? AppId { get; set; }

        public string AppOwner { get; set; }

        public string AppName { get; set; }

        public string Title { get; set; }

        public string Logo { get; set; }

        public string HomePage { get; set; }

        public string Description { get; set; }

        public AppAccessLevels? AccessLevel { get; set; }

        public CodeAppAccessLevels? CodeAccessLevel { get; set; }

        public AppAccessLevels? PublicAccess { get; set; }

        public CodeAppAccessLevels? PublicCodeAccess { get; set; }
    }
}
