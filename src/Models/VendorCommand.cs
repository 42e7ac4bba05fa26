namespace WelbeTia.Models
{
    /// <summary>A vendor-specific HTTP (CGI) command with placeholders such as {username}.</summary>
    public sealed class VendorCommand
    {
        public string Vendor { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string HttpMethod { get; set; } = "GET";
        public string PathAndQueryTemplate { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
