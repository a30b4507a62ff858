internal static class BeautyTrust
{
    /// <summary>
    /// Only verifies release signatures. Changing this key rejects every release signed with the
    /// old private key.
    /// </summary>
    internal const string PublicKey =
        "<RSAKeyValue>" +
        "<Modulus>vlhHBhjOXldgdV+on20fN+eH8p2vzadiwXhSvQmcaLVkgge5gzrYwh/" +
        "HKxIC18WfEHbiZcRn6jS1KQN1AKsYbWFAmFSS33pzXWpMrRLwdBv2jusixB3VbaH6" +
        "P3vzMzKluFrB2ZZwyiA+RL18hHWLLXaH0HijeM9WZvo6eIVg+w+1R36Npi13ACwB4" +
        "8vs+ztrgLi6YfD0RV84InfmME/7QhX1uiLk/Pl6JQVmxo160CGQ7/kRqgD6Fp9syuC" +
        "aUnKhwyv9a2oiIFOCn9zOLbAiq4r/jCMbeHM54b3C5v51K0O+waaTgx5Im6nlTzGCk" +
        "vGZfc+FGIueNGet73DbjQQpC8Ogt8Gd4N/ydhoUIKud8NCp7ymCkrX+d1z8h5YUDqJ" +
        "M4rx63yS9DOuO5ogSkiYeJ7/amN6mixpQjspxaNCX/8KBPtEBj0dL1phB/er6x83nG" +
        "zEmqyAiPXLIoUaKe6JQ+41YtzKqQI84DM/JNbRPIoBRz2eazjvFJY+ag0sF/Llx</Modulus>" +
        "<Exponent>AQAB</Exponent></RSAKeyValue>";
}
