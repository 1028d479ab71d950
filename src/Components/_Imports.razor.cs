using Microsoft.AspNetCore.Authorization;

namespace torveDex.Components;

[Authorize]
public partial class _Imports;
