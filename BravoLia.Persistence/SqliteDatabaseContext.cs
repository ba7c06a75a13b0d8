using System;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        // Garantir que os Type Handlers do Dapper para UUID/Guid sejam configurados APENAS uma vez
        // durante todo o ciclo de vida da aplicação, registrando a estática.
        private static bool _handlersRegistered = false;
        private readonly string _connectionString;
        private readonly string _dbFilePath;
        public bool ForceCleanFactorySeed { get; set; } = false;

        static SqliteDatabaseContext()
        {
            // Invocar a estática explicitamente é redundante, mas não custa.
            RegisterTypeHandlers();
        }

        public static void RegisterTypeHandlers()
        {
            // Dapper keeps its handlers in a static registry, so the guard stops duplicate
            // registration when this is called both from the static constructor and from each
            // instance.
            if (_handlersRegistered) return;

            // Habilitar conversão transparente de colunas snake_case do SQLite para propriedades C# PascalCase
            DefaultTypeMap.MatchNamesWithUnderscores = true;

            // Dapper binds its built-in types (Guid, DateTime, decimal) before looking at handlers:
            // removing those mappings lets the handlers below also write parameters.
            foreach (var t in new[] { typeof(Guid), typeof(Guid?), typeof(DateTime), typeof(DateTime?), typeof(decimal), typeof(decimal?) })
            {
                SqlMapper.RemoveTypeMap(t);
            }

            // Converter Guid para String e vice-versa nativamente em todas as consultas Dapper
            SqlMapper.AddTypeHandler(new GuidTypeHandler());
            SqlMapper.AddTypeHandler(new NullableGuidTypeHandler());
            SqlMapper.AddTypeHandler(new DateTimeTypeHandler());
            SqlMapper.AddTypeHandler(new NullableDateTimeTypeHandler());
            SqlMapper.AddTypeHandler(new DecimalTypeHandler());
            SqlMapper.AddTypeHandler(new NullableDecimalTypeHandler());

            _handlersRegistered = true;
        }

        public SqliteDatabaseContext(string customDbPath = null, bool forceCleanFactorySeed = false)
        {
            ForceCleanFactorySeed = forceCleanFactorySeed;
            
            // Invocar ANTES de qualquer SqliteConnection para garantir registro de typehandlers
            RegisterTypeHandlers();

            if (string.IsNullOrEmpty(customDbPath))
            {
                // Resguardar o arquivo físico do banco SQLite em pasta compartilhada do sistema ("CommonApplicationData").
                // Exemplo: C:\ProgramData\POSVEEP\data\cyvaria.db
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string dataDir = Path.Combine(baseDir, "POSVEEP", "data");
                
                string resolvedPath = Path.Combine(dataDir, "cyvaria.db");

                // If the shared folder cannot be created, the database falls back to a Data folder
                // under the executable directory, so different installs may use different files.
                try
                {
                    if (!Directory.Exists(dataDir))
                    {
                        Directory.CreateDirectory(dataDir);
                    }
                }
                catch
                {
                    // Fallback extremo para o diretório base do executável caso o acesso à pasta comum seja negado
                    string fallbackDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    Directory.CreateDirectory(fallbackDir);
                    resolvedPath = Path.Combine(fallbackDir, "cyvaria.db");
                }

                _dbFilePath = resolvedPath;
            }
            else
            {
                _dbFilePath = customDbPath;
                var dir = Path.GetDirectoryName(_dbFilePath);
                // A bare file name has an empty directory part and is left to resolve against the
                // working directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _dbFilePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared,
                ForeignKeys = true,
                Pooling = true
            };
            
            _connectionString = builder.ToString();

            // The database is initialized at the end of the constructor, so the connection string
            // and file path are already set when it runs.
            InitializeDatabase();
        }

        public string DbFilePath => _dbFilePath;
        public string ConnectionString => _connectionString;

        public SqliteConnection CreateConnection()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();

            // Configurações de PRAGMA para máxima integridade e desempenho de PDV:
            // - journal_mode = WAL: Permite leituras concorrentes enquanto o caixa escreve vendas
            // - foreign_keys = ON: Ativa a integridade referencial forte
            // - synchronous = NORMAL: Garante balanço ideal de segurança no disco no Windows
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    PRAGMA journal_mode = WAL;
                    PRAGMA foreign_keys = ON;
                    PRAGMA synchronous = NORMAL;
                ";
                cmd.ExecuteNonQuery();
            }

            return conn;
        }

        public T RunTransaction<T>(Func<SqliteConnection, SqliteTransaction, T> action)
        {
            using var conn = CreateConnection();
            // The action must use the transaction it is given on every command, because
            // Microsoft.Data.Sqlite rejects commands on a connection that has a pending
            // transaction unless the command is tied to it.
            using var transaction = conn.BeginTransaction();
            try
            {
                var result = action(conn, transaction);
                transaction.Commit();
                return result;
            }
            catch
            {
                // The rollback runs for any exception from the action or from the commit, and the
                // original exception is then rethrown unchanged.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Limpa completamente todos os registros transacionais (vendas, estoques, caixa, clientes, movimentos)
        /// de todas as tabelas do SQLite com segurança, verificando existência prévia.
        /// </summary>
        public void ResetToCleanVirginState(bool keepLicense = true)
        {
            using var conn = CreateConnection();
            using var tx = conn.BeginTransaction();

            // Every failure is swallowed here, so a failed DELETE does not stop the reset, and its
            // partial work stays in the transaction that is committed later.
            void SafeDeleteTable(string tableName)
            {
                try
                {
                    // Checking sqlite_master first lets one reset run against older schemas that
                    // lack some of these tables, without raising "no such table".
                    var exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name;", new { name = tableName }, transaction: tx);
                    if (exists > 0)
                    {
                        // The name is placed into the SQL text because SQLite cannot bind a table
                        // name as a parameter. It is only ever given the fixed names listed below.
                        conn.Execute($"DELETE FROM {tableName};", transaction: tx);
                    }
                }
                catch { }
            }

            try
            {
                // Deletar em ordem respeitando integridade referencial
                SafeDeleteTable("sale_qr_codes");
                SafeDeleteTable("sale_payments");
                SafeDeleteTable("sale_items");
                SafeDeleteTable("sales");
                
                SafeDeleteTable("order_audits");
                SafeDeleteTable("order_status_history");
                SafeDeleteTable("order_items");
                SafeDeleteTable("orders");
                SafeDeleteTable("waiter_orders");
                
                SafeDeleteTable("product_recipe_items");
                SafeDeleteTable("product_recipes");
                SafeDeleteTable("stock_movements");
                SafeDeleteTable("stocks");
                SafeDeleteTable("products");
                SafeDeleteTable("categories");
                
                SafeDeleteTable("credit_dossiers");
                SafeDeleteTable("customer_credits");
                SafeDeleteTable("customers");
                SafeDeleteTable("suppliers");
                
                SafeDeleteTable("cash_movements");
                SafeDeleteTable("cash_sessions");
                SafeDeleteTable("bank_deposits");
                SafeDeleteTable("expenses");
                
                SafeDeleteTable("quotes");
                SafeDeleteTable("invoices");
                SafeDeleteTable("delivery_notes");
                SafeDeleteTable("purchase_orders");
                
                // Fleet and Logistics
                SafeDeleteTable("fleet_vehicle_mileage_history");
                SafeDeleteTable("fleet_fuel_logs");
                SafeDeleteTable("fleet_maintenances");
                SafeDeleteTable("fleet_tires");
                SafeDeleteTable("fleet_documents");
                SafeDeleteTable("fleet_expenses");
                SafeDeleteTable("fleet_incidents");
                SafeDeleteTable("fleet_inspections");
                SafeDeleteTable("fleet_missions");
                SafeDeleteTable("fleet_drivers");
                SafeDeleteTable("fleet_vehicles");

                // Resetar estado de configuração dos tenants para forçar novo wizard de setup
                try
                {
                    // Runs inside the same transaction, so tenants are marked unconfigured only if
                    // the deletes above are committed too.
                    conn.Execute("UPDATE tenants SET is_configured = 0;", transaction: tx);
                }
                catch { }

                // By default the license rows survive, so the device stays activated after the
                // reset.
                if (!keepLicense)
                {
                    SafeDeleteTable("licenses");
                }

                // The commit has to come before the VACUUM, which SQLite refuses to run while a
                // transaction is open on the connection.
                tx.Commit();

                // Compactar (VACUUM) o banco de dados para liberar espaço em disco e recriar os índices limpos
                try
                {
                    // O VACUUM deve ser executado FORA de qualquer transação ativa no SQLite.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "VACUUM;";
                        // A VACUUM failure is ignored because the data is already committed at
                        // this point. The reset counts as done even if the file is not compacted.
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
            }
            catch
            {
                // This is also reached when a rollback is attempted after a successful commit,
                // which happens if the VACUUM block itself throws.
                tx.Rollback();
                throw;
            }
        }
    }
}
