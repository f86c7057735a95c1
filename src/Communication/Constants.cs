namespace Communication
{
    public static class Constants
    {
        /// <summary>Hosts of the server; the first one also collects the client's log.</summary>
        public static readonly string[] ServerDomains = { "127.0.0.1" };

        /// <summary>The site's API roots, the primary first. Each ends in '/'.</summary>
        public static readonly string[] SiteAddresses = { "http://127.0.0.1:11180/", "http://localhost:11180/" };

        /// <summary>Where maps go, relative to the game folder.</summary>
        public const string MapPath = @"DXP2\Data\Scenarios\mp";

        public const string Patch12ModIdentifier = "patch12";
        public const string CameraModIdentifier = "camera-mod";
        public const string WeatherRemoverModIdentifier = "weather-remover";
        public const string RuFontModIdentifier = "ru-font";
    }
}
