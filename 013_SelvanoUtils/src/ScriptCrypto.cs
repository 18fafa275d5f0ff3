/*
 * Encrypts script text with a fixed password and salt and marks the result with a leading tag, so
 * encrypted scripts are recognised by that prefix. Encryption prepends the tag to the ciphertext.
 * Plaintext extraction decrypts only tagged text and otherwise returns the input unchanged. The
 * public form hides tagged text behind a placeholder word.
 */
using System;

namespace Selvano.Utils
{
    /// <summary>
    /// Methods for encrypting process scripts.
    /// </summary>
    public class ScriptCrypto
    {
        private const string EncryptPassword = "<script-encryption-password>";
        private const string EncryptSalt = "<script-encryption-salt>";
        /// <summary>
        /// Marker prefix that both extract methods test for.
        /// </summary>
        private const string EncryptionTag = "ENCRYPTED1";

        /// <summary>
        /// Encrypts script.
        /// </summary>
        public static string EncryptScript(string plainScriptText)
        {
            return EncryptionTag +
                   CryptoUtils.SimpleSymmetricEncrypt(plainScriptText, EncryptPassword,
                                           EncryptSalt);
        }

        /// <summary>
        /// Extracts script.
        /// </summary>
        public static string ExtractPlaintextScript(string scriptText)
        {
            if (!scriptText.StartsWith(EncryptionTag))
                return scriptText;
            try
            {
                // Drops the tag before decrypting, so "ENCRYPTED1xyz" passes only "xyz" on.
                return CryptoUtils.SimpleSymmetricDecrypt(scriptText.Substring(EncryptionTag.Length, scriptText.Length - EncryptionTag.Length),
                        EncryptPassword, EncryptSalt);
            }
            catch (Exception)
            {
                // A failed decryption returns the whole input, tag included.
                return scriptText;
            }
        }

        /// <summary>
        /// Extracts script.
        /// </summary>
        public static string ExtractPublictextScript(string scriptText)
        {
            return scriptText.StartsWith(EncryptionTag) ? "Encrypted" : scriptText;
        }
    }
}
