/// <summary>
/// Holds the RSA public key, in the XML form that RSACryptoServiceProvider.FromXmlString reads,
/// which IslandUpdater.Verify loads to check the signature on each version document before any of
/// its release fields are trusted.
/// </summary>
internal static class IslandUpdateKey {
    public const string PublicXml = "<RSAKeyValue><Modulus>sDTr7S+5F0bWaD5o1FGTEpwwx4moLxV+rwSWH3rk0BbNeuWSL4/DPP26F/Uv9/lUPcq6/xFCnavczzHj0jF9uXAU6KXM1AKYEVcdJ7qla8n6rBwc3sRSNPGaACvn1dJUD3A0JC07iwj8oGNU9xsNkploHdGF9RFK7KLHlm3f9HqtI0lIyRl5nP2D8ORGh7p+GVpCokVshtP0hBrTV1NuhThn4648Dqw6KMVYNg8RNlq4XJ5fgbFtbmYMjF14rGyD7v3FFG70XY0iyxSsDFaxFnjpsjCbH1XRfHXqCMUx6bKqPR0++90mkd2sOAPUJz6lb00/q0LfIPL0MIDwEEpOiI89vcSqTblKNc6lCFGfUypDaMSU/T/SDl4o4w4xi/dlBiUxWzPQVpM4pGW0essHHMBe/c8fKoXyTiG1zLYBFjeTeFBRpVYEV2JGeF7b6+Y6KFpT7dafIFQECgOZ2wFFGUQp8D0fhSHENfmixVUNiHPxvEkkR9H8JmPfJ8rb273l</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
