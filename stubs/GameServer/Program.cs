// Stand-in for the game's web service: the three Game.asmx calls the game posts to, keeping what
// it is sent in memory for as long as it runs. Not the real site; there is no key check.
//   dotnet run --project stubs/GameServer -- --urls http://localhost:5080
using System.Xml.Linq;

namespace GameServer;

public sealed record Score(string PageId, string User, DateTime Date, int Value, int Level);

public sealed record Play(string PageId, string User, string InstanceId);

/// <summary>What the game has sent since the server started.</summary>
public sealed class GameStore
{
    private readonly List<Score> _scores = [];
    private readonly List<Play> _plays = [];

    public IReadOnlyList<Play> Plays { get { lock (_plays) return _plays.ToList(); } }

    public void Add(Score score) { lock (_scores) _scores.Add(score); }

    public int Add(Play play)
    {
        lock (_plays)
        {
            _plays.Add(play);
            return _plays.Count;
        }
    }

    /// <summary>The page's table: every stored score of the game page, best first.</summary>
    public string Table(string pageId)
    {
        lock (_scores)
        {
            var rows = _scores.Where(s => s.PageId == pageId).OrderByDescending(s => s.Value).Select(s =>
                new XElement("s", new XAttribute("user", s.User), new XAttribute("date", s.Date.ToString("s")),
                    new XAttribute("score", s.Value), new XAttribute("level", s.Level)));
            return new XElement("highscores", rows).ToString();
        }
    }
}

public static class Program
{
    private const string Service = "/App_CMS/services/Game.asmx/";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<GameStore>();
        var app = builder.Build();

        app.MapPost(Service + "FetchHighscores", async (HttpRequest request, GameStore store) =>
            Results.Content(store.Table((await request.ReadFormAsync())["gamePageID"].ToString()), "text/xml"));

        app.MapPost(Service + "RegisterHighscore", async (HttpRequest request, GameStore store) =>
        {
            var form = await request.ReadFormAsync();
            if (!int.TryParse(form["score"], out int value) || !int.TryParse(form["level"], out int level))
                return Results.BadRequest();
            string pageId = form["gamePageID"].ToString();
            store.Add(new Score(pageId, form["username"].ToString(), DateTime.Now, value, level));
            return Results.Content(store.Table(pageId), "text/xml");
        });

        app.MapPost(Service + "RegisterGamePlay", async (HttpRequest request, GameStore store) =>
        {
            var form = await request.ReadFormAsync();
            int plays = store.Add(new Play(form["gamePageID"].ToString(), form["username"].ToString(),
                form["instanceID"].ToString()));
            return Results.Content(new XElement("gameplay", new XAttribute("plays", plays)).ToString(), "text/xml");
        });

        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
