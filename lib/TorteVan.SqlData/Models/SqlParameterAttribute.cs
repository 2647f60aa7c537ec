using System;
using System.Data;

namespace TorteVan.SqlData.Models
{
    /// <summary>
    /// Marks a property of a parameter object whose value the command writes back.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SqlParameterAttribute : Attribute
    {
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }
}
