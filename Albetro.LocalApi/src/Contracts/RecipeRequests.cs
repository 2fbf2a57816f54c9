/*
 * Records for a product's recipe: responses list stock-item lines with whole-number costs and a
 * total, and updates send replacement lines.
 */
using System;
using System.Collections.Generic;

namespace Albetro.LocalApi.Contracts;

public sealed record RecipeLineResponse(
    Guid StockItemId, string StockItemName, string Unit, decimal Quantity, long CostKurus);

public sealed record RecipeResponse(
    Guid ProductId, IReadOnlyList<RecipeLineResponse> Lines, long TotalCostKurus, bool RecipeEnabled = true);

public sealed record UpdateRecipeRequest(Guid CommandId, IReadOnlyList<RecipeLineInput> Lines);

/// <summary>
/// Input lines carry only the item id and quantity.
/// </summary>
public sealed record RecipeLineInput(Guid StockItemId, decimal Quantity);
