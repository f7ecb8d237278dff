// Stand-in for MySQL's Entity Framework 6 provider, which no registry here serves: what SaveChanges
// of new rows needs (a provider manifest and INSERT commands), executed through MySql.Data.
using System;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Xml;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    public class MySqlProviderServices : DbProviderServices
    {
        public static readonly MySqlProviderServices Instance = new MySqlProviderServices();

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // The token is fixed here; MySQL's provider derives it from the server's version.
            return "8.0";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new MySqlProviderManifest();
        }

        /// <summary>
        /// An insert becomes a parameterized INSERT; a store-generated key comes back through
        /// LAST_INSERT_ID().
        /// </summary>
        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var insert = commandTree as DbInsertCommandTree;
            // Only inserts become SQL in this stub; MySQL's provider also builds queries, updates
            // and deletes.
            if (insert == null)
                throw new ProviderIncompatibleException("Only inserts are supported: " + commandTree.CommandTreeKind);
            var table = ((DbScanExpression)insert.Target.Expression).Target;
            var command = new MySqlCommand();
            var clauses = insert.SetClauses.Cast<DbSetClause>().ToList();
            var columns = clauses.Select(c => "`" + ((DbPropertyExpression)c.Property).Property.Name + "`");
            var values = clauses.Select((c, i) =>
            {
                var constant = c.Value as DbConstantExpression;
                command.Parameters.AddWithValue("@p" + i, constant == null ? DBNull.Value : constant.Value);
                return "@p" + i;
            });
            command.CommandText = string.Format("INSERT INTO `{0}` ({1}) VALUES ({2})", table.Table ?? table.Name,
                string.Join(", ", columns), string.Join(", ", values));
            var returning = insert.Returning as DbNewInstanceExpression;
            if (returning != null)
                command.CommandText += "; SELECT LAST_INSERT_ID() AS `" + ((DbPropertyExpression)returning.Arguments[0]).Property.Name + "`";
            return CreateCommandDefinition(command);
        }
    }

    internal class MySqlProviderManifest : DbXmlEnabledProviderManifest
    {
        public MySqlProviderManifest()
            : base(XmlReader.Create(typeof(MySqlProviderManifest).Assembly.GetManifestResourceStream("ProviderManifest.xml")))
        {
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            return TypeUsage.CreateDefaultTypeUsage(((PrimitiveType)storeType.EdmType).GetEdmPrimitiveType());
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            switch (((PrimitiveType)edmType.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int32:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["int"]);
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["datetime"]);
                case PrimitiveTypeKind.String:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["longtext"]);
                default:
                    throw new ProviderIncompatibleException("No MySQL type for " + edmType);
            }
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            throw new ProviderIncompatibleException("No store schema information: " + informationType);
        }
    }
}
