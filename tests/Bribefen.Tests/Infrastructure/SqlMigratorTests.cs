using Microsoft.SqlServer.TransactSql.ScriptDom;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Tests.Infrastructure;

/// <summary>
/// Checks the schema script without a server: every batch EnsureSchema sends must parse, and every
/// table must be created only when missing, so the script can run at each start.
/// </summary>
public class SqlMigratorTests
{
    private static List<TSqlFragment> ParseBatches(out List<string> errors)
    {
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        var fragments = new List<TSqlFragment>();
        errors = [];
        foreach (var batch in SqlMigrator.SplitBatches(SqlMigrator.Script))
        {
            fragments.Add(parser.Parse(new StringReader(batch), out var parseErrors));
            errors.AddRange(parseErrors.Select(e => $"line {e.Line}: {e.Message}"));
        }
        return fragments;
    }

    [Fact]
    public void Script_parses_without_errors()
    {
        var fragments = ParseBatches(out var errors);

        Assert.NotEmpty(fragments);
        Assert.Empty(errors);
    }

    [Fact]
    public void Every_create_table_is_guarded_by_object_id_of_the_same_table()
    {
        var visitor = new CreateTableVisitor();
        foreach (var fragment in ParseBatches(out _)) fragment.Accept(visitor);

        Assert.NotEmpty(visitor.Tables);
        Assert.Equal(visitor.Tables, visitor.Guarded);
    }

    /// <summary>
    /// Collects every CREATE TABLE, and those that are the body of
    /// IF OBJECT_ID(N'dbo.Same', N'U') IS NULL.
    /// </summary>
    private sealed class CreateTableVisitor : TSqlFragmentVisitor
    {
        public List<string> Tables { get; } = [];
        public List<string> Guarded { get; } = [];

        public override void Visit(CreateTableStatement node) =>
            Tables.Add(Name(node.SchemaObjectName));

        public override void Visit(IfStatement node)
        {
            if (node.ThenStatement is CreateTableStatement create
                && node.Predicate is BooleanIsNullExpression { IsNot: false, Expression: FunctionCall call }
                && string.Equals(call.FunctionName.Value, "OBJECT_ID", StringComparison.OrdinalIgnoreCase)
                && call.Parameters.Count == 2
                && call.Parameters[0] is StringLiteral table
                && call.Parameters[1] is StringLiteral { Value: "U" }
                && string.Equals(table.Value, Name(create.SchemaObjectName), StringComparison.OrdinalIgnoreCase))
                Guarded.Add(Name(create.SchemaObjectName));
        }

        private static string Name(SchemaObjectName name) =>
            $"{name.SchemaIdentifier?.Value ?? "dbo"}.{name.BaseIdentifier.Value}";
    }
}
