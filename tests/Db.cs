using System.Net;
using System.Xml.Linq;
using Npgsql;

namespace VellevanX.Tests;

/// <summary>Puts rows into the program's database, where no page writes them, and logs accounts in.</summary>
public static class Db
{
    public const string Installation = "6f1c2a9e-3b7d-4e58-9a0c-5d2e8f417b63";

    public static object Scalar(string sql, params object[] values)
    {
        using var conn = new NpgsqlConnection("Host=127.0.0.1;Port=5433;Username=postgres;Database=vellevanx");
        conn.Open();
        using var command = new NpgsqlCommand(sql, conn);
        foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
    }

    /// <summary>A new account with that password and those special operations; answers its email.</summary>
    public static string NewAccount(string password, int specialOps = 0)
    {
        string email = "user" + Guid.NewGuid().ToString("N") + "@example.com";
        Scalar("INSERT INTO accounts (email, passwordhash, firstname, lastname, specialops) VALUES ($1, crypt($2, gen_salt('bf')), 'Ann', 'Lee', $3)",
            email, password, specialOps);
        return email;
    }

    /// <summary>Logs a new account in through LoginAccount.aspx and answers its token.</summary>
    public static Task<string> Token(int specialOps = 0, string installation = Installation) => Login(NewAccount("pw", specialOps), installation);

    /// <summary>Logs an account with the password "pw" in through LoginAccount.aspx and answers its token.</summary>
    public static async Task<string> Login(string email, string installation = Installation)
    {
        string xml = await Web.Get($"LoginAccount.aspx?installationID={installation}&email={WebUtility.UrlEncode(email)}&password=pw");
        return XElement.Parse(xml).Element("token").Value;
    }
}
