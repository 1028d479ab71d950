global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.Extensions.Options;
global using torveDex.Data;
global using torveDex.Services;
global using Xunit;
