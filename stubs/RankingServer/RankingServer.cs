// Stand-in for the game's ranking server: in memory, on loopback, only the calls the game makes.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class RankingServer {
	class Score { public int best; public int count; }

	public static WebApplication Create(string[] args) {
		Dictionary<string, string> tokens = new Dictionary<string, string>();
		List<string> users = new List<string>();
		Dictionary<string, Dictionary<string, Score>> modes = new Dictionary<string, Dictionary<string, Score>>();
		object gate = new object();
		WebApplication app = WebApplication.Create(args);

		IResult NewSession(HttpContext context) {
			string session = Guid.NewGuid().ToString("N"), token = Guid.NewGuid().ToString("N");
			lock (gate) tokens[session] = token;
			context.Response.Cookies.Append("session", session);
			return Results.Json(new { success = true, token });
		}

		bool Authentic(HttpRequest request, IFormCollection form) {
			lock (gate) return tokens.TryGetValue(request.Cookies["session"] ?? "", out string token) && token == form["authenticity_token"];
		}

		app.MapGet("/ranking/users/new.json", NewSession);
		app.MapGet("/ranking/user_high_scores/new.json", NewSession);

		app.MapPost("/ranking/users.json", (HttpRequest request, IFormCollection form) => {
			if (!Authentic(request, form)) return Results.StatusCode(422);
			lock (gate) {
				users.Add(form["user[user_hash_id]"]);
				return Results.Json(new { success = true, user_id = users.Count });
			}
		}).DisableAntiforgery();

		app.MapPost("/ranking/user_high_scores.json", (HttpRequest request, IFormCollection form) => {
			if (!Authentic(request, form)) return Results.StatusCode(422);
			lock (gate) {
				string mode = form["user_high_score[game_mode]"], user = form["user_high_score[user_hash_id]"];
				if (!modes.ContainsKey(mode)) modes[mode] = new Dictionary<string, Score>();
				Dictionary<string, Score> scores = modes[mode];
				if (!scores.ContainsKey(user)) scores[user] = new Score();
				Score mine = scores[user];
				mine.best = Math.Max(mine.best, int.Parse(form["user_high_score[score]"]));
				mine.count = int.Parse(form["user_high_score[count]"]);
				return Results.Json(new { success = true, rank = new {
					mc = scores.Count, mr = 1 + scores.Values.Count(s => s.best > mine.best),
					mcc = scores.Count, mcr = 1 + scores.Values.Count(s => s.count > mine.count) } });
			}
		}).DisableAntiforgery();
		return app;
	}

	static void Main(string[] args) {
		Create(args).Run();
	}
}
