namespace torveDex.Components.Pages;

public partial class General
{
}
