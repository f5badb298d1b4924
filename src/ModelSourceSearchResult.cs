using System.Collections.Generic;

/// <summary>
/// Receives a source's search results: the models found, or an error message.
/// </summary>
public delegate void ModelSourceSearchResult(IModelSource modelSrc, string errorMsg, List<BrunoModelData> results);
