/*
 * Records for a two-step import: a preview request carries base64 data and returns indexed
 * candidates under a PreviewId, then a commit request sends chosen items back with that PreviewId.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record MenuPdfImportPreviewRequest(
	string DataBase64);


public sealed record MenuPdfImportCandidate(
	int Index,
	string? Category,
	string Name,
	long PriceKurus,
	string? Description,
	bool HasImage);


public sealed record MenuPdfImportPreviewResponse(
	Guid PreviewId,
	int TotalCount,
	int WithImageCount,
	IReadOnlyList<MenuPdfImportCandidate> Items);


/// <summary>
/// When omitted, Description defaults to null and IncludeImage defaults to true.
/// </summary>
public sealed record MenuPdfImportCommitItem(
	int Index,
	string CategoryName,
	string Name,
	long PriceKurus,
	string? Description = null,
	bool IncludeImage = true);


public sealed record MenuPdfImportCommitRequest(
	Guid CommandId,
	Guid PreviewId,
	IReadOnlyList<MenuPdfImportCommitItem> Items);


public sealed record MenuPdfImportCommitResponse(
	int CreatedCount,
	int WithImageCount,
	int CategoryCount);
