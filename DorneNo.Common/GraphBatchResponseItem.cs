using Microsoft.Graph;
using System.Text.Json;

namespace DorneNo.Common;

/// <summary>
/// Struttura di una singola risposta batch dagli endpoint della Graph Rest API
/// </summary>
public class GraphBatchResponseItem
{
    /// <summary>
    /// Id univoco della risposta all'interno della lista delle risposte
    /// </summary>
    public string Id { get; set; }
    /// <summary>
    /// Codice http di stato della risposta
    /// </summary>
    public int Status { get; set; }
    /// <summary>
    /// Contenuto del body della risposta
    /// Nel caso in cui lo status indica che è andata a buon fine,
    /// il contenuto Body della risposta corrisponderà ai dati richiesti
    /// Nel caso in cui lo status indica errore, il Body della risposta
    /// corrisponderà alla struttura Microsoft.Graph.ServiceException
    /// </summary>
    public string Body { get; set; }
    /// <summary>
    /// Lista di intestazioni http della risposta
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

    /// <summary>
    /// Contenuto del body della risposta nel caso la richiesta sia andata in errore
    /// </summary>
    public ServiceException Error { get; set; }
}
