/*
 * Talks to one web API base URL. LoginAsync stores the account with its refresh token in
 * StorageService, and GetPlayTokenAsync later finds that account by id and trades the refresh
 * token for a play token. Logout removes the stored account, so later play-token calls fail
 * locally with "Account not found". Every public method catches its exceptions and returns a
 * failure value (Success false, an empty list or null) instead of throwing.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BeltaTro.Launcher.Models;

namespace BeltaTro.Launcher.Services;

/// <summary>
/// Logs accounts in against the game's web API and fetches play tokens, news and events.
/// </summary>
public class AuthService
{
    private readonly HttpClient _http;
    private readonly StorageService _storage;
    private readonly string _apiUrl;

    public AuthService(StorageService storage, string apiUrl)
    {
        _storage = storage;
        _apiUrl = apiUrl.TrimEnd('/');
        // One client serves the whole service. A request longer than 30 seconds throws, and the
        // catch blocks turn that into a failure result.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Posts name and password to the API; on success stores the account with its refresh token.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string name, string password)
    {
        try
        {
            var result = await PostAsync<LoginResponse>("auth/login", new { name, password });
            // The account is stored only on success with account data present. A missing refresh
            // token is stored as an empty string.
            if (result.Success && result.Account != null)
            {
                _storage.SaveAccount(new Account
                {
                    Id = result.Account.Id,
                    Name = result.Account.Name,
                    RefreshToken = result.RefreshToken ?? string.Empty,
                    Authority = result.Account.Authority,
                    Language = result.Account.Language,
                    LastUsedSp = result.Account.LastUsedSp
                });
            }
            return result;
        }
        catch (Exception ex)
        {
            // This catches network errors, timeouts and bodies that are not JSON; the server's own
            // refusals arrive as a normal result instead.
            return new LoginResponse { Success = false, Message = $"Login failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Forgets the stored account.
    /// </summary>
    public void Logout(long accountId) => _storage.RemoveAccount(accountId);

    /// <summary>
    /// Exchanges the stored refresh token of the account for a play token.
    /// </summary>
    public async Task<PlayTokenResponse> GetPlayTokenAsync(long accountId)
    {
        // An unknown id fails here without sending any request.
        var account = _storage.GetAccounts().FirstOrDefault(a => a.Id == accountId);
        if (account == null)
            return new PlayTokenResponse { Success = false, Message = "Account not found, please log in again" };

        try
        {
            return await PostAsync<PlayTokenResponse>("auth/play-token", new { refreshToken = account.RefreshToken });
        }
        catch (Exception ex)
        {
            return new PlayTokenResponse { Success = false, Message = $"Failed to get play token: {ex.Message}" };
        }
    }

    /// <summary>
    /// Returns the newest news items, at most <paramref name="count"/>; an empty list on failure.
    /// </summary>
    public async Task<List<NewsItem>> GetNewsAsync(int count)
    {
        try
        {
            var json = await _http.GetStringAsync($"{_apiUrl}/news");
            var news = JsonConvert.DeserializeObject<List<NewsItem>>(json) ?? new List<NewsItem>();
            // Sorted newest first, then cut. With five items and count 2, the two latest come
            // back; a count of 0 gives an empty list.
            return news.OrderByDescending(n => n.CreatedAt).Take(count).ToList();
        }
        catch (Exception)
        {
            return new List<NewsItem>();
        }
    }

    /// <summary>
    /// Returns the API's events JSON as it came; null on failure.
    /// </summary>
    public async Task<JToken?> GetEventsAsync()
    {
        try
        {
            // JToken.Parse passes an array or an object through unchanged. A body that is not JSON
            // throws and so yields null.
            return JToken.Parse(await _http.GetStringAsync($"{_apiUrl}/events"));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Posts JSON and reads the answer, whatever its status code; the server explains refusals in its body.
    /// </summary>
    private async Task<T> PostAsync<T>(string route, object body) where T : new()
    {
        var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync($"{_apiUrl}/{route}", content);
        var json = await response.Content.ReadAsStringAsync();
        // The status is never checked, so a 401 with a JSON body still deserialises and the caller
        // sees Success false with the server's message. A body of the JSON literal null gives a
        // new T.
        return JsonConvert.DeserializeObject<T>(json) ?? new T();
    }
}
