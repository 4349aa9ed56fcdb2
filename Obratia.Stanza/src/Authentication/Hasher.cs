/*
 * Derives PBKDF2-HMAC-SHA512 password hashes from a random 64-byte salt with 100,000 iterations.
 * The salt and hash are returned as Base64 so they can be stored as strings alongside the
 * iteration count. Verification derives the hash again using the stored salt and iteration count.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;

namespace Obratia.Stanza.Authentication
{
    public static class Hasher
    {
        public const int PasswordSaltSize = 64;
        public const int PasswordHashSize = 64;
        public const int IterationCount = 100_000;

        public static (string salt, string hash, int iterationCount) HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(PasswordSaltSize);
            var hash = KeyDerivation.Pbkdf2(password, salt, KeyDerivationPrf.HMACSHA512, IterationCount, PasswordHashSize);
            return (Convert.ToBase64String(salt), Convert.ToBase64String(hash), IterationCount);
        }

        public static bool PasswordMatchesHash(string password, string passwordHash, string salt, int iterationCount)
        {
            // Convert.FromBase64String throws FormatException if the stored hash or salt is not
            // valid Base64.
            var hashBytes = Convert.FromBase64String(passwordHash);
            var saltBytes = Convert.FromBase64String(salt);
            // The output length is taken from the stored hash, so a hash stored with a different
            // size is still compared at its own length and cannot mismatch on length.
            var testHash = KeyDerivation.Pbkdf2(password, saltBytes, KeyDerivationPrf.HMACSHA512, iterationCount, hashBytes.Length);
            return hashBytes.SequenceEqual(testHash);
        }
    }
}
