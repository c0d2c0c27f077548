namespace G_Mouse_Macro.I18n
{
    // =========================================================
    // UI STRINGS (English)
    // =========================================================
    public static class Strings
    {
        // --- Session log ---
        public const string DiagMacroOn             = "Macro enabled";
        public const string DiagMacroOff            = "Macro disabled";
        public const string DiagTriggerActive       = "Trigger active";
        public const string DiagTriggerWeaponPrefix = "Trigger active: ";
        public const string DiagSessionReset        = "Session reset";
        public const string SessionEventPrefix      = "[";
        public const string SessionEventTimeFormat  = "HH:mm:ss";
        public const string SessionEventSep         = "] ";

        // --- Tray ---
        public const string TrayShow           = "Show";
        public const string TrayToggle         = "Toggle macro";
        public const string TrayExit           = "Exit";
        public const string TrayStatusEnabled  = "G-Macro: enabled";
        public const string TrayStatusDisabled = "G-Macro: disabled";

        // --- Text pieces ---
        public const string Empty    = "";
        public const string DashJoin = " - ";
        public const string Ellipsis = "...";
    }
}
