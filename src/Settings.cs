using System.Collections.Generic;

namespace ConnectorDeltek
{
    public static class Settings
    {
        /// <summary>
        /// Configuration fields that must not be empty. Language/Culture is optional, so it is
        /// not listed.
        /// </summary>
        public static readonly List<string> RequiredFields = new List<string>
        {
            "Consumer Key",
            "Consumer Secret",
            "Base URL",
            "Database",
            "Deltek Username",
            "Deltek Password"
        };
    }
}
