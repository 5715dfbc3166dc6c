/*
 * Plays the keyboard round through ServerTest: each test starts from a fresh Game three frames
 * into its first round, types key lines, steps frames and checks characters, fruits, the timer,
 * the screen text and the newest game log. Menu items are numbered from the menu's first entry,
 * the way PickInMenu counts them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Garmelia.FinderKeeperServer.GameObject;
using Xunit;

namespace Garmelia.FinderKeeperServer.Tests
{
    public class KeyboardJobTests : ServerTest
    {
        /// <summary>
        /// Reads the object manager's private listOfObjects by reflection and keeps the available
        /// entries, which the tests count as the fruits in the world.
        /// </summary>
        static BaseObject[] Fruits()
        {
            return Field<BaseObject[]>(Game.ObjectManager, "listOfObjects").Where(f => f.Available).ToArray();
        }

        [Fact]
        public void StartingTheServerPlaysAKeyboardRound()
        {
            Frames(1);

            string shown = screen.ToString();
            Assert.Contains("waiting for Wiimote data", shown);
            Assert.Contains("Time=40", shown);
            Assert.Matches(new Regex(@"^Player1=\d+ +Player2=\d+ +Player3=\d+ +Player4=\d+ +$", RegexOptions.Multiline), shown);
            Assert.DoesNotContain("Player5", shown);
            Assert.Equal(8, Fruits().Length);
        }

        [Fact]
        public void ArrowKeysRunTheCharactersInsideTheWorldWithoutWalkingThroughEachOther()
        {
            Place(0, -400, 400);
            Place(1, -300, 400);
            Place(2, 0, -200);
            Place(3, 400, -200);

            // From (-400, 400), 300 frames of Left and Up must bring character 0 to the corner
            // (-800, 800); every character must stay within X -800..800 and Z -600..800 with
            // centres at least 100 apart, and character 3, starting at (400, -200), must also have
            // run left and up.
            Hold("LeftArrow UpArrow", 300);

            Assert.Equal(-800, Character(0).Position.X);
            Assert.Equal(800, Character(0).Position.Z);
            for (int i = 0; i < 4; i++)
            {
                Assert.InRange(Character(i).Position.X, -800, 800);
                Assert.InRange(Character(i).Position.Z, -600, 800);
                for (int j = i + 1; j < 4; j++)
                {
                    float dx = Character(i).Position.X - Character(j).Position.X;
                    float dz = Character(i).Position.Z - Character(j).Position.Z;
                    Assert.True(dx * dx + dz * dz >= 100 * 100, "characters " + i + " and " + j + " overlap");
                }
            }
            Assert.True(Character(3).Position.X < 0 && Character(3).Position.Z > 0, "character 3 did not run up left");
        }

        [Fact]
        public void TouchingAFruitTakesItScoresTenAndSpawnsAnother()
        {
            BaseObject fruit = Fruits().First();
            int score = Character(0).Score;
            // Standing on the fruit's own X and Z, one frame takes it: that object goes
            // unavailable, yet the count stays 8 because another appears, and the printed score
            // gains 10.
            Place(0, fruit.Position.X, fruit.Position.Z);

            Frames(1);

            Assert.False(fruit.Available);
            Assert.Equal(8, Fruits().Length);
            Assert.Equal(score + 10, Character(0).Score);
            Assert.Contains("Player1=" + (score + 10) + " ", screen.ToString());
        }

        [Fact]
        public void TheRoundEndsAfterFortySecondsAndEscapeOpensTheMainMenu()
        {
            // 41 periods of NumOfFramePerSecond + 1 frames, plus 5, must show every clock value
            // from 40 down to 0 exactly once and in order; after that the keys move nobody.
            Frames(41 * (Game.NumOfFramePerSecond + 1) + 5);

            int[] timesShown = Regex.Matches(screen.ToString(), @"Time=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.Equal(Enumerable.Range(0, 41).Reverse(), timesShown);
            float x = Character(0).Position.X;
            Hold("RightArrow", 60);
            Assert.Equal(x, Character(0).Position.X);

            // Item 7 is Reset, as WiimoteJobTests names it: the clock restarts at 40 and the keys
            // work again.
            PickInMenu(7);

            Assert.Equal(40, Game.Timer);
            Hold("RightArrow", 60);
            Assert.NotEqual(x, Character(0).Position.X);
        }

        [Fact]
        public void PauseMenuStopsTheRoundWrapsItsHighlightAndResumes()
        {
            // While the menu is open, 200 frames of RightArrow must change neither the timer nor
            // character 0's X.
            Press("Escape");
            int timer = Game.Timer;
            float x = Character(0).Position.X;
            Hold("RightArrow", 200);
            Assert.Equal(timer, Game.Timer);
            Assert.Equal(x, Character(0).Position.X);

            // Up from the first item wraps to the last, Resume
            Press("UpArrow");
            Press("Return");
            Frames(130);
            Assert.True(Game.Timer < timer, "Resume did not resume");

            // Escape resumes too
            Press("Escape");
            timer = Game.Timer;
            Frames(130);
            Assert.Equal(timer, Game.Timer);
            Press("Escape");
            Frames(130);
            Assert.True(Game.Timer < timer, "Escape did not resume");

            // nine times Down wraps back to the first item, Wiimote IR; then Reset
            Press("Escape");
            for (int i = 0; i < 9; i++)
            {
                Press("DownArrow");
            }
            Press("Return");
            for (int i = 0; i < 7; i++)
            {
                Press("DownArrow");
            }
            Press("Return");
            Frames(1);
            // Item 0 followed by Reset starts a new round whose log header matches the one the IR
            // mode test expects.
            Assert.Equal("Header,3,1", LogLines()[0]);
        }

        [Fact]
        public void MenuResetStartsANewRoundWithThePickedModeAndPlayers()
        {
            Frames(200);
            Assert.Equal("Header,0,1", LogLines()[0]);
            string firstLog = new DirectoryInfo("log").GetFiles("gameLog*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            Thread.Sleep(1000);

            // Item 3, then 5 (two players) and 7 (Reset) must give header 0,2 and four available
            // characters out of the 16.
            PickInMenu(3, 5, 7);

            // the first round's log ends with what was still queued
            Assert.Contains("185;Position;3;", File.ReadAllText(firstLog));

            Assert.Equal(40, Game.Timer);
            Assert.Equal(new[] { "Header,0,2" }, LogLines());
            Assert.Equal(4, Enumerable.Range(0, 16).Count(i => Character(i).Available));
        }

        [Fact]
        public void MenuExitEndsTheLoopAndReleasesEverything()
        {
            // All ten lines are queued before Loop runs, since Type waits for the keyboard's
            // reader; one line is taken per frame, so Escape, three Ups (the first item wrapping
            // to the last, then two higher) and Return each come with a release.
            foreach (string line in new[] { "Escape", "", "UpArrow", "", "UpArrow", "", "UpArrow", "", "Return", "" })
            {
                keys.Type(line);
            }
            Thread loop = new Thread(delegate() { game.Loop(); });
            loop.Start();
            Assert.True(loop.Join(10000), "Exit did not end the game loop");

            Assert.Equal(0, game.Deinit());

            Assert.Contains("closing the server", screen.ToString());
            Assert.Null(Game.IrrlichtDevice);
            Assert.Null(Game.WiimoteManager);
            // Binding UDP port 5100 throws a SocketException if the server still holds it, so this
            // checks that Deinit freed the port.
            new UdpClient(5100).Close();
        }

        [Fact]
        public void EachRoundWritesItsGameLog()
        {
            BaseObject fruit = Fruits().First();
            Place(0, fruit.Position.X, fruit.Position.Z);
            Frames(1);
            float x = Character(0).Position.X, z = Character(0).Position.Z;
            Frames(130);

            // the recorder writes every 121 frames, on a thread of its own
            string[] log = LogLines();
            // The log writer runs apart from these frames, so the file is reread every 20 ms, up
            // to 100 times, until character 3's entry at 92 is on disk.
            for (int i = 0; i < 100 && !log.Any(l => l.StartsWith("92;Position;3;")); i++)
            {
                Thread.Sleep(20);
                log = LogLines();
            }

            Assert.Equal("Header,0,1", log[0]);
            Assert.Contains("0;GetItem;0;" + x + ";" + z + ";0;0;", log);
            string[] positions = log.Where(l => l.Contains(";Position;")).ToArray();
            Assert.Equal(12, positions.Length);
            for (int i = 0; i < positions.Length; i++)
            {
                // Position entries come four at a time for characters 0 to 3, stamped 30, 61 and
                // 92: for i = 5 that is 30 + 1 * 31 = 61, character 1.
                Assert.Matches(@"^" + (30 + i / 4 * 31) + ";Position;" + i % 4 + @";-?[\d.]+;-?[\d.]+;0;0;$", positions[i]);
            }

            // what is still queued at exit is written before the log closes
            game.Deinit();
            Assert.Contains("123;Position;3;", string.Join("\n", LogLines()));
        }
    }
}
