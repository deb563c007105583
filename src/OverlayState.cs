using System.Collections.Generic;

internal sealed class OverlayState {
    internal bool On;
    internal int Profile;
    internal string Reason = "";
    internal string Display { get { return On ? "ON" : "OFF"; } }
    internal string DiagnosticText { get { return "calrafen Labs " + (On ? "ON" + (Profile == 1 ? "¹" : "²") : "OFF"); } }
    internal static OverlayState Off(string reason){ return new OverlayState{Reason=reason}; }
    private static bool Flag(Dictionary<string,object> value,string key){ object raw; return value.TryGetValue(key,out raw) && raw is bool && (bool)raw; }
    /// <summary>
    /// ON needs the three flags as real bools set true and the integer profile 1 or 2. Anything
    /// else, a string "true" or a numeric string among them, is OFF with the first failing reason.
    /// </summary>
    internal static OverlayState Parse(Dictionary<string,object> value){
        if(!Flag(value,"enabled")) return Off("disabled");
        if(!Flag(value,"output_active")) return Off("output_inactive");
        if(!Flag(value,"connected")) return Off("disconnected");
        object raw; if(!value.TryGetValue("selected_profile",out raw) || !(raw is int) || ((int)raw!=1 && (int)raw!=2)) return Off("invalid_profile");
        return new OverlayState{On=true,Profile=(int)raw,Reason="on"};
    }
}
