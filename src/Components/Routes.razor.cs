using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using torveDex.Components.Layout;

namespace torveDex.Components;

[Authorize]
public partial class Routes : ComponentBase
{
}
