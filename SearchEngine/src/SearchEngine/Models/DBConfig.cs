/*
 * Holds database connection settings and turns them into a connection string and an Entities
 * context for either Firebird or MySQL. The parameterless constructor, which Manager uses, reads
 * server, user and password from a shared application configuration and fixes the type to MySQL
 * and the database name. CreateNewEntities picks the ADO.NET provider by type, fills in
 * ConnectionString() and passes the connection to the context.
 */
using System;
using Melnotro.NetConfiguration.Classes;

namespace SearchEngine.Models
{
    public class DBConfig
    {
        private string DBLocation = "";
        private string DBPath = "";
        private string DBUserName = "";
        private string DBPassword = "";
        private string DBType = "";
        private string DBName = "";

        /// <summary>
        /// Static, so every parameterless DBConfig reads from one shared configuration instance.
        /// </summary>
        private static readonly AppsServerConfig config = AppsServerConfigWrapper.Instance;

        /// <summary>
        /// Конструктор 
        /// </summary>
        /// <param name="DBLocation">Сервер</param>
        /// <param name="DBType">Тип базы данных FireBird / MySQL</param>
        /// <param name="DBName">Название базы</param>
        /// <param name="DBPath">Путь к базе</param>
        /// <param name="DBUserName">Имя пользователя</param>
        /// <param name="DBPassword">Пароль</param>
        public DBConfig(string DBLocation, string DBType, string DBName, string DBPath, 
            string DBUserName, string DBPassword)
        {
            this.DBLocation = DBLocation;
            this.DBPath = DBPath;
            this.DBUserName = DBUserName;
            this.DBPassword = DBPassword;
            this.DBType = DBType;
            this.DBName = DBName;
        }

        /// <summary>
        /// DBPath stays empty here. Only the Firebird branch reads it.
        /// </summary>
        public DBConfig()
        {
            DBLocation = config.DbLocation;
            DBUserName = config.DbUserName;
            DBPassword = config.DbPassword;
            DBType = "MySQL";
            DBName = "SearchService";
        }

        /// <summary>
        /// Возвращает строку подключения к базе
        /// </summary>
        /// <returns>Строка подключения в виде строки</returns>
        public String ConnectionString()
        {
            // ToUpper makes the type comparison case-insensitive. Any other type throws.
            switch (DBType.ToUpper())
            {
                case "FIREBIRD":
                    // Splits DBLocation at its last colon into host and port: "dbhost:3050"
                    // becomes data source=dbhost;Port=3050. A location with no colon gives
                    // LastIndexOf -1, and Substring then throws ArgumentOutOfRangeException.
                    return "data source=" + DBLocation.Substring(0, DBLocation.LastIndexOf(":")) +
                        (";Port=" + DBLocation.Substring(DBLocation.LastIndexOf(":") + 1)) +
                        ";initial catalog=" + DBPath + ";user id=" + DBUserName + ";password=" + DBPassword +
                        ";character set=UTF8";
                case "MYSQL":
                    // The port is fixed at 3306 and DBLocation is used whole as the server. DBName
                    // is used and DBPath is not.
                    return "Server=" + DBLocation + "; port=3306; Uid=" + DBUserName + "; Pwd=" + DBPassword + 
                        "; Database=" + DBName;
                default:
                    throw new Exception(String.Format("Unknown database type '{0}' in config file", DBType));
            }
        }

        /// <summary>
        /// Создаёт подключение для нужного типа
        /// </summary>
        /// <returns>Подключение в формате Entities</returns>
        public Entities CreateNewEntities()
        {
            System.Data.Common.DbConnection connection;
            switch (DBType.ToUpper())
            {
                case "FIREBIRD":
                    // GetFactory finds the provider by its invariant name, which must be
                    // registered in the application's configuration; otherwise it throws
                    // ArgumentException.
                    connection = System.Data.Common.DbProviderFactories.GetFactory(
                        "FirebirdSql.Data.FirebirdClient").CreateConnection();
                    break;
                case "MYSQL":
                    connection = System.Data.Common.DbProviderFactories.GetFactory(
                        "MySql.Data.MySqlClient").CreateConnection();
                    break;
                default:
                    throw new Exception(String.Format("Unknown database type '{0}' in config file", DBType));
            }

            connection.ConnectionString = ConnectionString();
            // Passing true makes the context own the connection, so disposing the context disposes
            // it as well. Lazy loading and proxy creation are turned off, so loaded entities are
            // plain objects.
            return new Entities(connection, true) {
                Configuration = { LazyLoadingEnabled = false, ProxyCreationEnabled = false }
            };
        }
        
    }
}
