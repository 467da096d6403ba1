// The SDK model namespaces under the short names the group request bodies use: Models for
// Microsoft Graph v1.0, BetaModels for the beta endpoint.
global using Models = Microsoft.Graph.Models;
global using BetaModels = Microsoft.Graph.Beta.Models;
