using Common;
using System.Security.Cryptography;
using System.Text;

namespace Applications.Chat.Services
{
    /*a!dac1 M5149-01: generate recovery code.*/
    internal class RecoveryCodeGenerator
    {
        public static string/*a!recovgen1 M5149-01.3524: generate code.*/ GenerateRecoveryCode/*^recovgen1*/()
        {
            // 20 bytes from the cryptographic random generator are formatted by To20String.
            byte[] bytes = new byte[/*R5149-06*/ 20/*^R5149-06*/];
            RandomNumberGenerator.Create().GetBytes(bytes); /*R5149-11 using random generator*/
            return DigestFormatter.To20String(bytes);
        }//^GenerateRecoveryCode1.
    }//^RecoveryCodeGenerator.
}//^Applications.Chat.Services.
