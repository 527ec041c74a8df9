namespace evneRix.Account;

/// Short-lived Azure Speech token from POST /v1/speech/token.
public sealed record SpeechToken(string Token, string Region, int ExpiresInSeconds);
