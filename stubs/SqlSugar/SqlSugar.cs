/*
 * Stand-in for the SqlSugar ORM, which is not served here: a small replacement on SQLite
 * (Microsoft.Data.Sqlite) with only the members that the module calls. Table and column names
 * come from [SugarTable] and [SugarColumn], else from the class and property names. Expressions
 * become SQL: a member of the row is its column, comparisons and &&/|| keep their meaning, and
 * any other part is evaluated and sent as a parameter. Rows fill a ValueTuple by position, else
 * the first column is the value.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    /// <summary>
    /// 连接配置
    /// </summary>
    public class ConnectionConfig
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get; set; } = string.Empty;
    }

    /// <summary>
    /// 实体对应的表
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable(string tableName) : Attribute
    {
        /// <summary>
        /// 表名
        /// </summary>
        public string TableName { get; } = tableName;
    }

    /// <summary>
    /// 属性对应的列
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        /// <summary>
        /// 列名
        /// </summary>
        public string? ColumnName { get; set; }

        /// <summary>
        /// 列描述
        /// </summary>
        public string? ColumnDescription { get; set; }
    }

    /// <summary>
    /// 实体信息
    /// </summary>
    public class EntityInfo
    {
        /// <summary>
        /// 表名
        /// </summary>
        public string DbTableName { get; set; } = string.Empty;

        /// <summary>
        /// 列信息
        /// </summary>
        public List<EntityColumnInfo> Columns { get; set; } = [];
    }

    /// <summary>
    /// 列信息
    /// </summary>
    public class EntityColumnInfo
    {
        /// <summary>
        /// 属性名
        /// </summary>
        public string PropertyName { get; set; } = string.Empty;

        /// <summary>
        /// 列名
        /// </summary>
        public string DbColumnName { get; set; } = string.Empty;

        /// <summary>
        /// 列描述
        /// </summary>
        public string? ColumnDescription { get; set; }
    }

    /// <summary>
    /// 实体维护
    /// </summary>
    public class EntityMaintenance
    {
        /// <summary>
        /// 获取实体信息
        /// </summary>
        public EntityInfo GetEntityInfo<T>() => GetEntityInfo(typeof(T));

        internal static EntityInfo GetEntityInfo(Type type) => new()
        {
            DbTableName = type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name,
            Columns = type.GetProperties()
                .Select(p => (Property: p, Column: p.GetCustomAttribute<SugarColumn>()))
                .Select(x => new EntityColumnInfo
                {
                    PropertyName = x.Property.Name,
                    DbColumnName = x.Column?.ColumnName ?? x.Property.Name,
                    ColumnDescription = x.Column?.ColumnDescription
                })
                .ToList()
        };
    }

    /// <summary>
    /// 代码优先建表
    /// </summary>
    public class CodeFirst(SqlSugarClient db)
    {
        /// <summary>
        /// 创建不存在的表
        /// </summary>
        public void InitTables(params Type[] entityTypes)
        {
            foreach (var type in entityTypes)
            {
                var info = EntityMaintenance.GetEntityInfo(type);
                // Only a missing table is created here, with one typed column per property and no
                // column descriptions; a table that already exists is left as it is, whereas
                // SqlSugar's InitTables also adds the columns that the entity has and the table
                // lacks.
                var columns = info.Columns.Select(c => $"{c.DbColumnName} {SqlType(type.GetProperty(c.PropertyName)!.PropertyType)}");
                using var connection = db.Open();
                using var command = connection.CreateCommand();
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {info.DbTableName} ({string.Join(", ", columns)})";
                command.ExecuteNonQuery();
            }
        }

        private static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return "REAL";
            }
            return type.IsPrimitive ? "INTEGER" : "TEXT";
        }
    }

    /// <summary>
    /// 数据库客户端
    /// </summary>
    public class SqlSugarClient(ConnectionConfig config)
    {
        /// <summary>
        /// 实体维护
        /// </summary>
        public EntityMaintenance EntityMaintenance { get; } = new();

        /// <summary>
        /// 代码优先建表
        /// </summary>
        public CodeFirst CodeFirst => new(this);

        /// <summary>
        /// 查询实体对应的表
        /// </summary>
        public SugarQueryable<T> Queryable<T>() => new(this, EntityMaintenance.GetEntityInfo(typeof(T)));

        internal SqliteConnection Open()
        {
            var connection = new SqliteConnection(config.ConnectionString);
            connection.Open();
            return connection;
        }
    }

    /// <summary>
    /// 查询
    /// </summary>
    public class SugarQueryable<T>(SqlSugarClient db, EntityInfo entity)
    {
        private static readonly Dictionary<ExpressionType, string> Operators = new()
        {
            [ExpressionType.Equal] = "=",
            [ExpressionType.NotEqual] = "<>",
            [ExpressionType.LessThan] = "<",
            [ExpressionType.LessThanOrEqual] = "<=",
            [ExpressionType.GreaterThan] = ">",
            [ExpressionType.GreaterThanOrEqual] = ">=",
            [ExpressionType.AndAlso] = "AND",
            [ExpressionType.OrElse] = "OR",
        };

        private List<string> _where = [];
        private List<object?> _values = [];
        private string _orderBy = string.Empty;
        private string _columns = "*";

        /// <summary>
        /// 按表达式筛选
        /// </summary>
        public SugarQueryable<T> Where(Expression<Func<T, bool>> expression) => Where(ToSql(expression.Body));

        /// <summary>
        /// 条件成立时按表达式筛选
        /// </summary>
        public SugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;

        /// <summary>
        /// 按SQL条件筛选
        /// </summary>
        public SugarQueryable<T> Where(string whereString)
        {
            _where.Add($"({whereString})");
            return this;
        }

        /// <summary>
        /// 排序
        /// </summary>
        public SugarQueryable<T> OrderBy(Expression<Func<T, object?>> expression)
        {
            _orderBy = $" ORDER BY {ToSql(expression.Body)}";
            return this;
        }

        /// <summary>
        /// 选择列
        /// </summary>
        public SugarQueryable<TResult> Select<TResult>(string selectString) =>
            new(db, entity) { _where = _where, _values = _values, _orderBy = _orderBy, _columns = selectString };

        /// <summary>
        /// 执行查询
        /// </summary>
        public async Task<List<T>> ToListAsync()
        {
            using var connection = db.Open();
            using var command = connection.CreateCommand();
            var where = _where.Count > 0 ? $" WHERE {string.Join(" AND ", _where)}" : string.Empty;
            command.CommandText = $"SELECT {_columns} FROM {entity.DbTableName}{where}{_orderBy}";
            for (var i = 0; i < _values.Count; i++)
            {
                command.Parameters.AddWithValue($"@p{i}", _values[i] ?? DBNull.Value);
            }

            // Rows are read here only into a ValueTuple or a single column value, so a query that
            // returns whole entities, such as Queryable<BosRecord>().ToListAsync(), throws on the
            // conversion, whereas SqlSugar fills one entity per row.
            var isTuple = typeof(T).FullName!.StartsWith("System.ValueTuple`");
            var types = isTuple ? typeof(T).GetGenericArguments() : [typeof(T)];
            var list = new List<T>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var values = types.Select((type, i) => ConvertTo(reader.GetValue(i), type)).ToArray();
                list.Add(isTuple ? (T)Activator.CreateInstance(typeof(T), values)! : (T)values[0]!);
            }
            return list;
        }

        /// <summary>
        /// Only comparisons, AND/OR and plain row properties become SQL in this stub. Any other
        /// part is compiled and run without the row parameter, so a method call on the row, such as
        /// string Contains, throws here, whereas SqlSugar turns such calls into SQL.
        /// </summary>
        private string ToSql(Expression expression) => expression switch
        {
            BinaryExpression binary when Operators.TryGetValue(binary.NodeType, out var op) =>
                $"({ToSql(binary.Left)} {op} {ToSql(binary.Right)})",
            UnaryExpression { NodeType: ExpressionType.Convert, Operand: MemberExpression { Expression: ParameterExpression } member } =>
                ToSql(member),
            MemberExpression { Expression: ParameterExpression } member =>
                entity.Columns.First(c => c.PropertyName == member.Member.Name).DbColumnName,
            _ => AddParameter(Expression.Lambda(expression).Compile().DynamicInvoke()),
        };

        private string AddParameter(object? value)
        {
            _values.Add(value);
            return $"@p{_values.Count - 1}";
        }

        private static object? ConvertTo(object value, Type type)
        {
            if (value is DBNull)
            {
                return null;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(object) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
