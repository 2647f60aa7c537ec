/*
 * Describes a public template, App or Worksheet. The link form carries what a list needs, and the
 * full form adds an HTML description.
 */
namespace TorteVan.Worksheets.WebApi.Models
{
    public class PublicTemplateInfoLink
    {
        public int TemplateId { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// The values are set explicitly to 1 and 2, so the numbers stay fixed if members are
        /// reordered.
        /// </summary>
        public enum TemplateTypes
        {
            App = 1,
            Worksheet = 2,
        }

        public TemplateTypes TemplateType { get; set; }

        public string[] Categories { get; set; }

        public string[] Keywords { get; set; }

        public string ReferencePath { get; set; }
        public string DefaultCodeFile { get; set; }
        public string ImageUrl { get; set; }
        public string Icon { get; set; }
        public string Excerpt { get; set; }
        public bool IsCloneAllowed { get; set; }
    }

    /// <summary>
    /// Adds the HTML description to the link fields.
    /// </summary>
    public class PublicTemplateInfo : PublicTemplateInfoLink
    {
        public string DescriptionHtml { get; set; }
    }
}
