/*
 * Offers two cultures and, when a different one is assigned to Culture, passes its name to the
 * JavaScript function blazorCulture.set and reloads the page.
 */
namespace DorneNo.FE.Client.Layout
{
    public partial class CultureSelector : ClientComponentBase
    {
        List<CultureInfo> supportedCultures = new List<CultureInfo>
        {
            new CultureInfo("en-CA"),
            new CultureInfo("fr-CA")
        };

        CultureInfo Culture
        {
            get => CultureInfo.CurrentCulture;
            set
            {
                if (CultureInfo.CurrentCulture != value)
                {
                    if (JS != null)
                    {
                        ((IJSInProcessRuntime)JS).InvokeVoid("blazorCulture.set", value.Name);
                        // A forced reload (second argument true) restarts the app so the new
                        // culture is applied.
                        Navigator?.NavigateTo(Navigator.Uri, true);
                    }
                }
            }
        }

    
    }
}
