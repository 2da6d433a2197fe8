// Stands in for SQL Server Compact's provider manifest: the store types that the plug-in's
// entities and EF's migration history need, as SQLite declares them.
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Xml;

namespace System.Data.Entity.SqlServerCompact
{
    internal sealed class SqliteManifest : DbXmlEnabledProviderManifest
    {
        private const string Xml =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<ProviderManifest Namespace=""SqlServerCe"" xmlns=""http://schemas.microsoft.com/ado/2006/04/edm/providermanifest"">
  <Types>
    <Type Name=""integer"" PrimitiveTypeKind=""Int64"" />
    <Type Name=""int"" PrimitiveTypeKind=""Int32"" />
    <Type Name=""smallint"" PrimitiveTypeKind=""Int16"" />
    <Type Name=""tinyint"" PrimitiveTypeKind=""Byte"" />
    <Type Name=""boolean"" PrimitiveTypeKind=""Boolean"" />
    <Type Name=""double"" PrimitiveTypeKind=""Double"" />
    <Type Name=""decimal"" PrimitiveTypeKind=""Decimal"">
      <FacetDescriptions>
        <Precision Minimum=""1"" Maximum=""38"" DefaultValue=""18"" Constant=""false"" />
        <Scale Minimum=""0"" Maximum=""38"" DefaultValue=""2"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""text"" PrimitiveTypeKind=""String"">
      <FacetDescriptions>
        <MaxLength Minimum=""1"" Maximum=""2147483647"" DefaultValue=""2147483647"" Constant=""false"" />
        <Unicode DefaultValue=""true"" Constant=""false"" />
        <FixedLength DefaultValue=""false"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""datetime"" PrimitiveTypeKind=""DateTime"">
      <FacetDescriptions>
        <Precision DefaultValue=""3"" Constant=""true"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""binary"" PrimitiveTypeKind=""Binary"">
      <FacetDescriptions>
        <MaxLength Minimum=""1"" Maximum=""2147483647"" DefaultValue=""2147483647"" Constant=""false"" />
        <FixedLength DefaultValue=""false"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
  </Types>
</ProviderManifest>";

        public static SqliteManifest Instance { get; } = new SqliteManifest();

        private SqliteManifest() : base(XmlReader.Create(new StringReader(Xml)))
        {
        }

        /// <summary>The store type that holds values of a primitive kind.</summary>
        internal static string StoreTypeName(PrimitiveTypeKind kind)
        {
            switch (kind)
            {
                case PrimitiveTypeKind.Int64: return "integer";
                case PrimitiveTypeKind.Int32: return "int";
                case PrimitiveTypeKind.Int16: return "smallint";
                case PrimitiveTypeKind.Byte: return "tinyint";
                case PrimitiveTypeKind.Boolean: return "boolean";
                case PrimitiveTypeKind.Double: return "double";
                case PrimitiveTypeKind.Decimal: return "decimal";
                case PrimitiveTypeKind.String: return "text";
                case PrimitiveTypeKind.Binary: return "binary";
                // Asked for by EF's check for an old history table, on opening an existing database.
                case PrimitiveTypeKind.DateTime: return "datetime";
                // Kinds with no entry, such as Guid, Single and DateTimeOffset, throw, though SQL
                // Server Compact's manifest maps Guid and Single to uniqueidentifier and real.
                default: throw new NotSupportedException("No store type for " + kind);
            }
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var kind = ((PrimitiveType)storeType.EdmType).PrimitiveTypeKind;
            var edm = PrimitiveType.GetEdmPrimitiveType(kind);
            switch (kind)
            {
                case PrimitiveTypeKind.String: return TypeUsage.CreateStringTypeUsage(edm, true, false);
                case PrimitiveTypeKind.Binary: return TypeUsage.CreateBinaryTypeUsage(edm, false);
                case PrimitiveTypeKind.Decimal: return TypeUsage.CreateDecimalTypeUsage(edm, 18, 2);
                default: return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            var store = StoreTypeNameToStorePrimitiveType[StoreTypeName(kind)];
            // Facets of the given type are dropped: every string gets the full maximum length and
            // every decimal 18,2, where SQL Server Compact's manifest keeps the requested length,
            // precision and scale.
            switch (kind)
            {
                case PrimitiveTypeKind.String: return TypeUsage.CreateStringTypeUsage(store, true, false);
                case PrimitiveTypeKind.Binary: return TypeUsage.CreateBinaryTypeUsage(store, false);
                case PrimitiveTypeKind.Decimal: return TypeUsage.CreateDecimalTypeUsage(store, 18, 2);
                default: return TypeUsage.CreateDefaultTypeUsage(store);
            }
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // SQL Server Compact's manifest returns its store schema definition and mapping here;
            // this one throws for every request.
            throw new NotSupportedException(informationType);
        }
    }
}
