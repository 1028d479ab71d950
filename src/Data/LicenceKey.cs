/*
 * Holds one licence key string, null until set.
 */
namespace torveDex.Data
{
    public class LicenceKey
    {
        public string Key { get; set; }
    }
}
