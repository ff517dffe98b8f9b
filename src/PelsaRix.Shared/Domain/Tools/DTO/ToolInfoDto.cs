namespace PelsaRix.Shared.Domain.Tools.DTO
{
    /// <summary>
    /// One entry of the connection tools list (GET /api/tools). The client only stores the list.
    /// </summary>
    public class ToolInfoDto
    {
    }
}
