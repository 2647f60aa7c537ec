/*
 * Defines a service with a parameterless constructor whose one member is a private parameter shape
 * holding the fields of a template save call.
 */
using TorteVan.SqlData;
using TorteVan.SqlData.ForSqlServer;
using TorteVan.Worksheets.WebApi.Models;
using Microsoft.Extensions.Configuration;
using System.Data;
using TorteVan.SqlData.Common;
using TorteVan.SqlData.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class TemplatesDataService
    {
        public TemplatesDataService()
        {
        }

        #region SaveTemplate

        private class SaveTemplateDto
        {
            /// <summary>
            /// With InputOutput direction, the value is sent with the call and may be replaced by
            /// the value the database returns for it.
            /// </summary>
            [SqlParameter(Direction = ParameterDirection.InputOutput)]
            public int TemplateId { get; set; }
            public string Name { get; set; }
            public bool IsCloneAllowed { get; set; }
            public string Title { get; set; }
            public string Icon { get; set; }
            public string ImageUrl { get; set; }
            public string Excerpt { get; set; }
            public string DescriptionHtml { get; set; }
            public string DefaultCodeFile { get; set; }
            public string ReferencePath { get; set; }
            public int TemplateTypeId { get; set; }
            public string Categories { get; set; }
            public string Keywords { get; set; }
            public int userId { get; set; }
        }

        #endregion
    }
}
