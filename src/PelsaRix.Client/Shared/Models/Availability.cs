/*
 * Values start at 1, so the default 0 matches no named member.
 */
namespace PelsaRix.Client.Shared.Models
{
    public enum Availability
    {
        Available = 1,
        Soon = 2,
        Service = 3
    }

}
