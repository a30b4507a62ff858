/// <summary>
/// Holds the RSA public key, in the XML form that RSACryptoServiceProvider.FromXmlString reads,
/// which Release.Verify imports to check the signature on every release manifest before any field
/// of that manifest is parsed or used.
/// </summary>
internal static class BeautyTrust
{
    internal const string PublicKey =
        "<RSAKeyValue>" +
        "<Modulus>oKhuGYm+fTrBCDRx1UtF5X94gwYTYsDhsxgG2ZHe9VKux9ZkTq5zdImCc" +
        "tF6EFjT7anDkI8V3z+DkwohWKv/iKznN4HZAJ2YKijt0SO3UqlLYtm32d7uBp9I8e" +
        "SUMHgQ6QKxWX14VNjGfxsJ41UnYXVpTGVwme+n5IqVo597QCRvV7p+5U3tQ37VTdG" +
        "YyyNOpKpPyVJu4Pq1U2pEahK/uAhDuodH4dK+hJM3Q4iJIT086XTeI/VkqnuZbVQF" +
        "mlrUEBG17CXtN2i3tHGYL+pGKhLSqGQfXTsVxC4pzI+n09akRxr80FbR55v7Baz6p" +
        "DCi7outRRFgj+wq9o6YWxYHJJbddeERfo5jke/P8m3SmNZX6np6lNS2/ae1ESggvo" +
        "M9r1SS5fTOWnydHIYDaKnfe7Cm3rU68J++qvLg3Sb+miaHNUj3z4ZpKkv79ulXJCk" +
        "G++AnSIj4vUpmmxrCOEN9lkjllCLxSE6oDIR4DSkGL0wttE9QaL9LCOIUjCIkkLWL</Modulus>" +
        "<Exponent>AQAB</Exponent></RSAKeyValue>";
}
