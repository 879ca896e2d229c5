/*
 * Carries the outcome of one article import: the target document number and year, plus row and
 * product counts.
 */
namespace Bribefen.Domain.Models;

public sealed class ArticleImportResult
{
    public int DocumentNumber { get; set; }
    public int Year { get; set; }
    public int ImportedRows { get; set; }
    public int NewProducts { get; set; }
    public int ExistingProducts { get; set; }
}
