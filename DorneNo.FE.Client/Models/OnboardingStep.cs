/*
 * Describes one onboarding step, whose Name comes from Order, e.g. Order 3 gives "Step3".
 */
namespace DorneNo.FE.Client.Models;

public class OnboardingStep
{
    public String Name => $"Step{Order}";
    public Int32 Order { get; set; }
    public String? DisplayName { get; set; }
    public Boolean Visible { get; set; } = true;
}
