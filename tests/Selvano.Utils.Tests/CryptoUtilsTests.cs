using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Selvano.Utils.Tests;

public class CryptoUtilsTests
{
    [Fact] // a new password hash is not a single SHA-256 of the password and its salt; a stored hash of that form still verifies
    public void NewPasswordHashIsStretchedAndAStoredSaltedShaHashStillVerifies()
    {
        var hash = CryptoUtils.HashPassword("secret");
        var salt = hash.Skip(32).Take(16).ToArray();
        Assert.NotEqual(SHA256.HashData(Encoding.UTF8.GetBytes("secret").Concat(salt).ToArray()), hash.Take(32).ToArray());
        Assert.True(CryptoUtils.VerifyPassword("secret", hash));
        Assert.False(CryptoUtils.VerifyPassword("Secret", hash));

        var storedSalt = Convert.FromHexString("0102030405060708090a0b0c0d0e0f10");
        var stored = SHA256.HashData(Encoding.UTF8.GetBytes("secret").Concat(storedSalt).ToArray()).Concat(storedSalt).ToArray();
        Assert.True(CryptoUtils.VerifyPassword("secret", stored));
        Assert.False(CryptoUtils.VerifyPassword("Secret", stored));
    }
}
