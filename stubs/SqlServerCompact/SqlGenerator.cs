// Stands in for SQL Server Compact's SQL generation: turns EF's command trees into SQLite SQL.
// Each collection node becomes its own SELECT over its input as a named subquery, with every
// output column aliased; a join names its inputs' columns by their dotted path ("r.id").
// Every value goes into the command as a parameter, except in migration statements, which EF runs
// without parameters.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.Data.Entity.SqlServerCompact
{
    internal sealed class SqlGenerator
    {
        private readonly DbCommand _command;
        private readonly bool _literals;
        private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>();

        private SqlGenerator(DbCommand command, bool literals)
        {
            _command = command;
            _literals = literals;
        }

        internal static DbCommand CreateCommand(DbCommandTree tree)
        {
            var command = new SQLiteCommand();
            foreach (var p in tree.Parameters)
                AddParameter(command, p.Key, p.Value, null);
            command.CommandText = new SqlGenerator(command, false).Statement(tree);
            return command;
        }

        /// <summary>SQL with its values written in, for a migration statement.</summary>
        internal static string Literal(DbCommandTree tree)
        {
            return new SqlGenerator(null, true).Statement(tree);
        }

        private string Statement(DbCommandTree tree)
        {
            switch (tree)
            {
                case DbQueryCommandTree q:
                    return Query(q.Query);
                case DbInsertCommandTree i:
                {
                    var table = Table(i.Target);
                    var sql = "INSERT INTO " + table + " (" + string.Join(", ", i.SetClauses.Cast<DbSetClause>().Select(SetColumn))
                        + ") VALUES (" + string.Join(", ", i.SetClauses.Cast<DbSetClause>().Select(c => Scalar(c.Value))) + ")";
                    if (i.Returning == null) return sql;
                    // An identity key is read back from the row just inserted.
                    return sql + ";\nSELECT " + Columns(i.Returning) + " FROM " + table + " WHERE rowid = last_insert_rowid()";
                }
                case DbUpdateCommandTree u:
                {
                    // An update that reads values back throws here, where SQL Server Compact's
                    // generator selects them after the update.
                    if (u.Returning != null) throw new NotSupportedException("Values read back after an update");
                    var table = Table(u.Target);
                    return "UPDATE " + table + " SET "
                        + string.Join(", ", u.SetClauses.Cast<DbSetClause>().Select(c => SetColumn(c) + " = " + Scalar(c.Value)))
                        + " WHERE " + Scalar(u.Predicate);
                }
                case DbDeleteCommandTree d:
                    return "DELETE FROM " + Table(d.Target) + " WHERE " + Scalar(d.Predicate);
                default:
                    throw new NotSupportedException(tree.GetType().Name);
            }
        }

        /// <summary>The target table of a change; its variable stands for the table itself.</summary>
        private string Table(DbExpressionBinding target)
        {
            var name = Quote(TableName(((DbScanExpression)target.Expression).Target));
            _aliases[target.VariableName] = name;
            return name;
        }

        private static string SetColumn(DbSetClause clause) => Quote(((DbPropertyExpression)clause.Property).Property.Name);

        private static string TableName(EntitySetBase set) => set.Table ?? set.Name;

        // --- Collections ---

        private string Query(DbExpression e)
        {
            switch (e)
            {
                case DbScanExpression s:
                    return "SELECT * FROM " + Quote(TableName(s.Target));
                case DbFilterExpression f:
                    return "SELECT * FROM " + From(f.Input) + " WHERE " + Scalar(f.Predicate);
                case DbProjectExpression p:
                    return "SELECT " + Columns(p.Projection) + " FROM " + From(p.Input);
                case DbSortExpression s:
                    return "SELECT * FROM " + From(s.Input) + OrderBy(s.SortOrder);
                case DbLimitExpression l:
                    // LIMIT goes after the query here, where SQL Server Compact writes TOP.
                    return "SELECT * FROM (" + Query(l.Argument) + ") LIMIT " + Scalar(l.Limit);
                case DbJoinExpression j:
                    // Every join, whatever its kind, is written as INNER JOIN; SQL Server
                    // Compact's generator writes left outer, full outer and cross joins by their
                    // kind.
                    return "SELECT " + BindingColumns(j.Left, j.Right) + " FROM " + From(j.Left) + " INNER JOIN " + From(j.Right)
                        + " ON " + Scalar(j.JoinCondition);
                case DbGroupByExpression g:
                    return GroupBy(g);
                default:
                    // Only these collection kinds become SQL; skip, union all, distinct and the
                    // rest throw, while SQL Server Compact's generator turns them into SQL.
                    throw new NotSupportedException(e.ExpressionKind.ToString());
            }
        }

        private string From(DbExpressionBinding binding)
        {
            return "(" + Query(binding.Expression) + ") AS " + Quote(binding.VariableName);
        }

        private string OrderBy(IEnumerable<DbSortClause> keys)
        {
            return " ORDER BY " + string.Join(", ", keys.Select(k => Scalar(k.Expression) + (k.Ascending ? " ASC" : " DESC")));
        }

        private string BindingColumns(params DbExpressionBinding[] bindings)
        {
            return string.Join(", ", bindings.SelectMany(b =>
                Leaves(b.VariableType).Select(path => Quote(b.VariableName) + "." + Quote(path) + " AS " + Quote(Join(b.VariableName, path)))));
        }

        private string GroupBy(DbGroupByExpression g)
        {
            _aliases[g.Input.GroupVariableName] = Quote(g.Input.VariableName);
            var names = ((RowType)((CollectionType)g.ResultType.EdmType).TypeUsage.EdmType).Properties.Select(p => p.Name).ToList();
            var columns = g.Keys.Select(Scalar).Concat(g.Aggregates.Select(Aggregate))
                .Select((sql, i) => sql + " AS " + Quote(names[i]));
            var sqlText = "SELECT " + string.Join(", ", columns) + " FROM (" + Query(g.Input.Expression) + ") AS " + Quote(g.Input.VariableName);
            return g.Keys.Count == 0 ? sqlText : sqlText + " GROUP BY " + string.Join(", ", g.Keys.Select(Scalar));
        }

        private string Aggregate(DbAggregate aggregate)
        {
            var function = ((DbFunctionAggregate)aggregate).Function.Name;
            var name = function == "Count" || function == "BigCount" ? "COUNT" : function.ToUpperInvariant();
            return name + "(" + string.Join(", ", aggregate.Arguments.Select(Scalar)) + ")";
        }

        /// <summary>The select list of a row; EF gives the provider rows of primitive values.</summary>
        private string Columns(DbExpression projection)
        {
            var row = (DbNewInstanceExpression)projection;
            return string.Join(", ", ((RowType)row.ResultType.EdmType).Properties
                .Select((p, i) => Scalar(row.Arguments[i]) + " AS " + Quote(p.Name)));
        }

        /// <summary>The dotted paths of every primitive column in a value of this type.</summary>
        private static IEnumerable<string> Leaves(TypeUsage type)
        {
            if (!(type.EdmType is StructuralType structural))
                return new[] { "" };
            return structural.Members.OfType<EdmProperty>()
                .SelectMany(p => Leaves(p.TypeUsage).Select(rest => Join(p.Name, rest)));
        }

        private static string Join(string head, string rest) => rest.Length == 0 ? head : head + "." + rest;

        /// <summary>One primitive column, at a dotted path within a structured value.</summary>
        private string Leaf(DbExpression e, string path)
        {
            switch (e)
            {
                case DbVariableReferenceExpression v:
                    return Alias(v.VariableName) + "." + Quote(path);
                case DbPropertyExpression p:
                    return Leaf(p.Instance, Join(p.Property.Name, path));
                default:
                    throw new NotSupportedException(e.ExpressionKind + " as a structured value");
            }
        }

        private string Alias(string variable) => _aliases.TryGetValue(variable, out var alias) ? alias : Quote(variable);

        // --- Values ---

        private string Scalar(DbExpression e)
        {
            switch (e)
            {
                case DbPropertyExpression p:
                    return Leaf(p.Instance, p.Property.Name);
                case DbConstantExpression c:
                    return Value(c.Value, c.ResultType);
                case DbNullExpression _:
                    return "NULL";
                case DbParameterReferenceExpression p:
                    return "@" + p.ParameterName;
                case DbComparisonExpression c:
                    return "(" + Scalar(c.Left) + Comparison(c.ExpressionKind) + Scalar(c.Right) + ")";
                case DbAndExpression a:
                    return "(" + Scalar(a.Left) + " AND " + Scalar(a.Right) + ")";
                case DbOrExpression o:
                    return "(" + Scalar(o.Left) + " OR " + Scalar(o.Right) + ")";
                case DbNotExpression n:
                    return "(NOT " + Scalar(n.Argument) + ")";
                case DbIsNullExpression n:
                    return "(" + Scalar(n.Argument) + " IS NULL)";
                case DbCastExpression c:
                    return "CAST(" + Scalar(c.Argument) + " AS " + SqliteType(c.ResultType) + ")";
                case DbFunctionExpression f:
                    return Function(f);
                default:
                    throw new NotSupportedException(e.ExpressionKind.ToString());
            }
        }

        private static string Comparison(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return " = ";
                case DbExpressionKind.NotEquals: return " <> ";
                case DbExpressionKind.LessThan: return " < ";
                case DbExpressionKind.LessThanOrEquals: return " <= ";
                case DbExpressionKind.GreaterThan: return " > ";
                case DbExpressionKind.GreaterThanOrEquals: return " >= ";
                default: throw new NotSupportedException(kind.ToString());
            }
        }

        private string Function(DbFunctionExpression f)
        {
            var args = f.Arguments.Select(Scalar).ToList();
            switch (f.Function.FullName)
            {
                case "Edm.ToLower": return "LOWER(" + args[0] + ")";
                // IndexOf(needle, text): where string.Contains goes, 1-based and 0 when absent.
                case "Edm.IndexOf": return "instr(" + args[1] + ", " + args[0] + ")";
                // Only ToLower and IndexOf are mapped; every other canonical or store function
                // throws, though SQL Server Compact's generator maps many, such as Trim, Length
                // and Substring.
                default: throw new NotSupportedException(f.Function.FullName);
            }
        }

        private static string SqliteType(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String: return "TEXT";
                case PrimitiveTypeKind.Double: case PrimitiveTypeKind.Single: return "REAL";
                case PrimitiveTypeKind.Decimal: return "NUMERIC";
                case PrimitiveTypeKind.Binary: return "BLOB";
                // Kinds not listed, such as DateTime, Guid and Boolean, are cast to INTEGER, where
                // SQL Server Compact casts to its own store types such as datetime,
                // uniqueidentifier and bit.
                default: return "INTEGER";
            }
        }

        /// <summary>A parameter holding the value, or in a migration statement the value written out.</summary>
        private string Value(object value, TypeUsage type)
        {
            if (!_literals)
                return "@" + AddParameter(_command, "p" + _command.Parameters.Count, type, value).ParameterName;
            switch (value)
            {
                case null: return "NULL";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case byte[] b: return "X'" + string.Concat(b.Select(x => x.ToString("X2"))) + "'";
                case bool flag: return flag ? "1" : "0";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static DbParameter AddParameter(DbCommand command, string name, TypeUsage type, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbTypeOf(type);
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        private static DbType DbTypeOf(TypeUsage type)
        {
            var edm = type.EdmType is EnumType e ? e.UnderlyingType : type.EdmType;
            switch (((PrimitiveType)edm).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int16: return DbType.Int16;
                case PrimitiveTypeKind.Byte: return DbType.Byte;
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                case PrimitiveTypeKind.Double: return DbType.Double;
                case PrimitiveTypeKind.Decimal: return DbType.Decimal;
                case PrimitiveTypeKind.Binary: return DbType.Binary;
                default: return DbType.String;
            }
        }

        /// <summary>
        /// Names are quoted with double quotes, where SQL Server Compact's generator uses square
        /// brackets.
        /// </summary>
        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
