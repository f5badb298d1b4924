/*
 * Records whether a model selection came from the TCP gateway or a URL, plus any alternative
 * models.
 */
using System.Collections.Generic;
public class SelectModelType
{
    public enum SelectSource
    {
        Source_TcpGateway,
        Source_Url
    }

    public SelectModelType(SelectSource src)
    {
        source = src;
    }

    public SelectSource source { get; set; }
    public List<ModelInfo> altModels { get; set; }
}
