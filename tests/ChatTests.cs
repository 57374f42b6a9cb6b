using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>Chat jobs: world and city chat, the channels' populations, reporting and inviting a player from a chat line.</summary>
	public class ChatTests
	{
		const long World = 0, City = 1;

		// A new player gets the chat once it has a name and its city one: after skipping the tutorials that name them,
		// the dev console's name(...) and city(...) do it. The chat button follows at the next sign-in.
		static Client Alice(Server server, string device)
		{
			using (var first = new Client(server, device))
			{
				first.SignIn();
				first.SkipTutorials();
				first.Do("click buttonCheat");
				first.WaitFor("ViewCheats(Clone)");
				first.Do("type cheatLine name(Alice)");
				first.Do("wait 1");
				Assert.DoesNotMatch("chat .*connected", server.Log);   // a name, no city yet: no chat
				first.Do("type cheatLine city(Dragonford)");
				for (var deadline = DateTime.UtcNow.AddSeconds(10); !Regex.IsMatch(server.Log, "chat .*connected"); first.Do("wait 0.3"))
					Assert.True(DateTime.UtcNow < deadline, "the chat never connected:\n" + server.Log);
				Assert.True(first.Quit());
			}
			var alice = new Client(server, device);
			alice.SignIn();
			alice.WaitFor("chat [button]");
			return alice;
		}

		[Fact]
		public void TwoPlayersChatInTheWorldAndEachInTheirCityAndSeeTheChannelsPopulations()
		{
			using var server = new Server();
			using var alice = Alice(server, "chat-world-alice");
			using var bob = new Speaker(server, "chat-world-bob", "Bob", "Stonebrook");
			alice.Do("click chat");
			var screen = alice.WaitFor("World (2)", 15);   // populations come with the next ChatUpdate
			Assert.Contains("City (1)", screen);

			alice.Do("click chatSendButton");   // the field is empty: nothing goes
			alice.Do("type chatInput Hello from Alice");
			alice.Do("click chatSendButton");
			alice.WaitFor("text \"Hello from Alice\"");
			var heard = bob.Hear();
			Assert.Equal("Hello from Alice", heard.GetProperty("text").GetString());
			Assert.StartsWith("alice#", heard.GetProperty("senderName").GetString());

			bob.Say(World, "Hi Alice");
			Assert.Equal("Hi Alice", bob.Hear().GetProperty("text").GetString());   // the speaker hears their own line too
			screen = alice.WaitFor("text \"Hi Alice\"");
			Assert.Contains("playerName \"bob\"", screen);
			alice.Do("click chatPlayerPrefab(Clone)/selectionButton 1");   // one's own line offers nothing
			Assert.DoesNotContain("optionsPanel", alice.Screen());

			// City lines stay in their city: Bob doesn't hear Alice's, she sees hers, as a pop-up too, and not his.
			alice.Do("click cityButton");
			alice.Do("type chatInput Dragonford only");
			alice.Do("click chatSendButton");
			screen = alice.WaitFor("text \"Dragonford only\"");
			Assert.Contains("You alice : <color=white>Dragonford only", screen);
			bob.Say(City, "Stonebrook only");
			Assert.Equal("Stonebrook only", bob.Hear().GetProperty("text").GetString());
			bob.Say(World, "Bye");
			alice.Do("click worldButton");
			screen = alice.WaitFor("text \"Bye\"");
			Assert.DoesNotContain("Stonebrook only", screen);
			Assert.True(alice.Quit());
		}

		[Fact]
		public void APlayerReportsAndInvitesAnotherFromTheirChatLineOnceAndTheInvitedOneJoinsTheCityChat()
		{
			using var server = new Server();
			using var alice = Alice(server, "chat-invite-alice");
			using var bob = new Speaker(server, "chat-invite-bob", "Bob", "Stonebrook");
			alice.Do("click chat");
			alice.WaitFor("chatPrefab(Clone)");
			bob.Say(World, "Anyone here?");
			alice.WaitFor("text \"Anyone here?\"");
			alice.Do("click chatPlayerPrefab(Clone)/selectionButton");
			alice.Do("click reportButton");
			alice.Do("click confirmButton");
			var screen = alice.WaitFor("Player reported");
			Assert.Contains("reportButton [button, disabled]", screen);

			alice.Do("click inviteButton");
			alice.Do("click confirmButton");
			screen = alice.WaitFor("Invitation sent");
			Assert.Contains("inviteButton [button, disabled]", screen);
			var invitation = bob.Push("UpdateCityInvitationsEvent").GetProperty("invitations")[0].GetString().Split(':');
			Assert.Equal("Dragonford", invitation[1]);
			bob.Send("command", "AcceptCityInvite", "cityId", invitation[0], "score", invitation[2]);

			bob.Say(City, "Thanks, neighbour");
			screen = alice.WaitFor("bob : <color=white>Thanks, neighbour");   // the city line's pop-up
			alice.Do("click cityButton");
			alice.WaitFor("text \"Thanks, neighbour\"");
			alice.Do("click chatPlayerPrefab(Clone)/selectionButton");   // a city member is not offered an invitation
			screen = alice.Screen();
			Assert.Contains("reportButton [button, disabled]", screen);
			Assert.DoesNotContain("inviteButton", screen);
			alice.WaitFor("City (2)", 15);
			Assert.True(alice.Quit());
		}

		/// <summary>A second player outside player/: a dev login on the game socket, named and in a city of its own by the dev console's cheats, and on the chat.</summary>
		sealed class Speaker : IDisposable
		{
			readonly Raw _game, _chat;

			public Speaker(Server server, string user, string name, string city)
			{
				_game = Raw.Dev(server, user);
				var signIn = _game.SignIn[0].GetProperty("data");
				_game.Cheat("name(" + name + ")", "city(" + city + ")");
				_chat = new Raw(server.Address + "/chat?id=" + signIn.GetProperty("user").GetProperty("id").GetString() + "&key=" + signIn.GetProperty("secretKey").GetString());
			}

			/// <summary>A game command; the events of its reply.</summary>
			public JsonElement Send(params object[] keyValues) { return _game.Send(keyValues); }

			/// <summary>The data of the first unasked event of that name.</summary>
			public JsonElement Push(string eventName) { return Raw.Data(_game.ReadPush(eventName, 10), eventName); }

			public void Say(long target, string text) { _chat.Write("targetType", target, "text", text); }

			/// <summary>The next chat line heard.</summary>
			public JsonElement Hear() { return _chat.Receive(10); }

			public void Dispose()
			{
				_game.Dispose();
				_chat.Dispose();
			}
		}
	}
}
