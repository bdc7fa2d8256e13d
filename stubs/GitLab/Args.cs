// Stand-in for a GitLab server: a request's arguments, read from the query string, a form body or
// a JSON body alike, as GitLab takes them.
using System.Text.Json;

namespace GitLabStandIn;

public sealed class Args
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public string? this[string name] => _values.GetValueOrDefault(name) ?? _values.GetValueOrDefault(name + "[]");

    public bool Has(string name) => this[name] is not null;

    public bool IsTrue(string name) => this[name] is "true" or "1";

    public static async Task<Args> ReadAsync(HttpRequest request)
    {
        var args = new Args();
        foreach (var (key, value) in request.Query)
        {
            args._values[key] = string.Join(',', value.ToArray());
        }

        if (request.HasFormContentType)
        {
            foreach (var (key, value) in await request.ReadFormAsync())
            {
                args._values[key] = string.Join(',', value.ToArray());
            }
        }
        else if (request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true
            && await new StreamReader(request.Body).ReadToEndAsync() is { Length: > 0 } body)
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    args._values[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString()!,
                        JsonValueKind.Array => string.Join(',', property.Value.EnumerateArray().Select(item => item.ToString())),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Null => "",
                        _ => property.Value.ToString(),
                    };
                }
            }
        }

        return args;
    }
}
