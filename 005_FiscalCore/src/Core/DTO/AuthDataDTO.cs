/*
 * An immutable holder for login credentials, the access and refresh tokens, and the company name
 * and TIN. Every value is set once in the constructor and exposed read-only.
 */
namespace FiscalCore.Core.DTO
{
    public class AuthDataDTO
    {
        public string Username { get; }
        public string Password { get; }
        public string AccessToken { get; }
        public string RefreshToken { get; }

        public string CompanyName { get; }
        public string TIN { get; }


        public AuthDataDTO(string username, string password, 
            string accessToken, string refreshToken, string companyName, string TIN) {
            this.Username = username;
            this.Password = password;
            this.AccessToken = accessToken;
            this.RefreshToken = refreshToken;

            this.CompanyName = companyName;
            this.TIN = TIN;
        }
    }
}
