// BeltaRen example: signs in with a user name and password on the issuer's in-app sign-in, then
// asks for an access token (refreshed by the SDK when due).
// Usage: dotnet run --project BeltaRen/example -- ISSUER CLIENT_ID USERNAME PASSWORD
using BeltaRen;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: BeltaRen.Example ISSUER CLIENT_ID USERNAME PASSWORD");
    return 2;
}

await using var client = new BeltaRenClient(new BeltaRenOptions { Issuer = args[0], ClientId = args[1] });
try
{
    try
    {
        await client.LoginWithPasswordAsync(args[2], args[3]);
    }
    catch (OtpRequiredException otp)
    {
        // Accounts with one-time codes on need a second step.
        Console.Write("One-time code: ");
        await client.SubmitOtpAsync(otp.Challenge, Console.ReadLine()?.Trim() ?? "");
    }
}
catch (BeltaRenException ex)
{
    Console.Error.WriteLine($"Sign-in failed: {ex.Error} {ex.ErrorDescription}");
    return 1;
}

UserProfile? user = client.Tokens.Profile;
Console.WriteLine($"Signed in as {user?.Name} ({user?.PreferredUsername})");
string accessToken = await client.GetAccessTokenAsync();
Console.WriteLine($"Access token received ({client.Tokens.Current?.TokenType}, {accessToken.Length} characters)");
return 0;
