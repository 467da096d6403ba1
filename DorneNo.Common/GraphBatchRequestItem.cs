namespace DorneNo.Common;

/// <summary>
/// Struttura di una singola richiesta batch agli endpoint della Graph Rest API
/// </summary>
public class GraphBatchRequestItem
{
    /// <summary>
    /// Id della richiesta dalla lista di ListItem
    /// </summary>
    public string Id { get; set; }
    /// <summary>
    /// Metodo HTTP della richiesta (GET, POST, PATCH, DELETE, ecc)
    /// </summary>
    public string Method { get; set; }
    /// <summary>
    /// Url della richiesta
    /// </summary>
    public string Url { get; set; }
    /// <summary>
    /// Contenuto del body della richiesta http (opzionale)
    /// </summary>
    public string Body { get; set; }
    /// <summary>
    /// Lista di intestazioni http, contenente almeno il valore "Content-Type"
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>
    {
        { "Content-Type", "application/json" }
    };
}
