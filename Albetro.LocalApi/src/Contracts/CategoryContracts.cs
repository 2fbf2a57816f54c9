/*
 * Requests to create and update a category. Only creation defaults SortOrder, to zero, and only
 * updates set IsActive.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record CreateCategoryRequest(Guid CommandId, string Name, int SortOrder = 0);

public sealed record UpdateCategoryRequest(Guid CommandId, string Name, int SortOrder, bool IsActive);
