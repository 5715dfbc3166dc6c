/*
 * Drives the server with Wiimote packets: a test makes Wiimotes available by sending each a
 * packet, picks a mode and player count followed by Reset in the menu, then sends button, tilt or
 * IR input and checks the decoded data, the log header, the cursor and the characters after some
 * frames.
 */
using System;
using System.Linq;
using Garmelia.FinderKeeperServer.Input;
using IrrlichtNETCP;
using Xunit;

namespace Garmelia.FinderKeeperServer.Tests
{
    public class WiimoteJobTests : ServerTest
    {
        /// <summary>
        /// D-pad bits as Send puts them in the packet, combined with |; the second line holds menu
        /// item indices for PickInMenu.
        /// </summary>
        const byte Up = 1, Down = 2, Left = 4, Right = 16;
        const int IRMode = 0, AccelerometerMode = 1, DpadMode = 2, TwoPlayers = 5, Reset = 7;

        static InputManager.WiimoteData Wiimote(int id)
        {
            return Game.WiimoteManager.GetWiimoteData(id);
        }

        static int[] AvailableCharacters()
        {
            return Enumerable.Range(0, 16).Where(i => Character(i).Available).ToArray();
        }

        [Fact]
        public void WiimotePacketsMakeTheirWiimoteAvailableAndAreDecoded()
        {
            // Client 2, Wiimote 1 is slot 5, which must be the only available slot, with every
            // field decoded back to what was sent.
            Send(2, 1, a: true, b: true, dpad: Up | Right, x: 0.25, y: -0.5, z: 1, ir: new[] { 300, 400, 500, 420 });
            Frames(1);

            InputManager.WiimoteData data = Wiimote(5);
            Assert.True(data.isAvailable);
            Assert.True(data.buttonA && data.buttonB);
            Assert.True(data.dpadUp && data.dpadRight && !data.dpadDown && !data.dpadLeft);
            Assert.Equal(new[] { 0.25, -0.5, 1 }, new[] { data.X, data.Y, data.Z });
            Assert.True(data.isIr1Active && data.isIr2Active);
            Assert.Equal(new[] { 300, 400, 500, 420 }, new[] { data.IR1X, data.IR1Y, data.IR2X, data.IR2Y });
            Assert.Equal(new[] { 5 }, Enumerable.Range(0, 16).Where(i => Wiimote(i).isAvailable));
        }

        [Fact]
        public void PacketsOutsideTheLayoutAreIgnoredAndAResetClearsTheLastState()
        {
            // Only the last packet fits the layout and fills slot 15; the short one and those from
            // client 0, Wiimote 4 and client 5 must leave all other slots unavailable.
            Send(1, 0, dpad: Down, length: 63);
            Send(0, 0, dpad: Down);
            Send(1, 4, dpad: Down);
            Send(5, 0, dpad: Down);
            Send(4, 3, dpad: Down);
            Frames(1);
            Assert.Equal(new[] { 15 }, Enumerable.Range(0, 16).Where(i => Wiimote(i).isAvailable));
            Assert.True(Wiimote(15).dpadDown);

            PickInMenu(Reset);
            Frames(1);

            Assert.True(Wiimote(15).isAvailable);
            Assert.False(Wiimote(15).dpadDown);
        }

        [Fact]
        public void DpadModeGivesEachWiimoteACharacterThatItsSidewaysDpadRuns()
        {
            // The two Wiimotes that sent a packet before Reset get characters 0 and 1.
            Send(1, 0);
            Send(1, 1);
            PickInMenu(DpadMode, Reset);
            Assert.Equal("Header,2,1", LogLines()[0]);
            Assert.Equal(new[] { 0, 1 }, AvailableCharacters());
            Place(0, 0, 0);
            Place(1, 400, -400);

            // The D-pad reads sideways: Up runs character 0 toward negative X with Z fixed, and
            // Right runs character 1 toward positive Z with X fixed.
            Send(1, 0, dpad: Up);
            Send(1, 1, dpad: Right);
            Frames(60);

            Assert.True(Character(0).Position.X < -100 && Math.Abs(Character(0).Position.Z) < 0.01, "Up did not run left");
            Assert.True(Character(1).Position.Z > -300 && Character(1).Position.X == 400, "Right did not run up");
        }

        [Fact]
        public void AccelerometerModeTiltSetsDirectionAndSpeed()
        {
            Send(1, 0);
            PickInMenu(AccelerometerMode, Reset);
            Assert.Equal("Header,1,1", LogLines()[0]);
            Place(0, 0, 0);

            // Tilt 0.5 on X for 10 frames moves 50, five a frame; the next packet carries X = 0,
            // so X stops while a Z tilt of -0.3 gives -30, and a tilt of 0.05 moves nothing.
            Send(1, 0, x: 0.5);
            Frames(10);
            Assert.Equal(50, Character(0).Position.X, 2);

            Send(1, 0, z: -0.3);
            Frames(10);
            Assert.Equal(50, Character(0).Position.X, 2);
            Assert.Equal(-30, Character(0).Position.Z, 2);

            // a slight tilt is no run
            Send(1, 0, x: 0.05);
            Frames(10);
            Assert.Equal(-30, Character(0).Position.Z, 2);
            Assert.Equal(50, Character(0).Position.X, 2);
        }

        [Fact]
        public void IRModeCursorPicksTheGroundAndAHeldARunsTheCharacterThere()
        {
            Send(1, 0);
            PickInMenu(IRMode, Reset);
            Assert.Equal("Header,3,1", LogLines()[0]);
            WiiCursor cursor = Game.CursorManager.GetCursorData(0);
            Assert.True(cursor.Available);

            // the mean of the dots, mirrored: the top right of the screen, beyond the middle of the ground
            Send(1, 0, ir: new[] { 250, 180, 350, 220 });
            Frames(1);
            Assert.Equal(new Position2D(854, 200), cursor.Position);
            Assert.True(cursor.Available3D && cursor.Position3D.X > 0 && cursor.Position3D.Z > 0);

            // the middle of the screen is where the camera looks: the middle of the ground
            Place(0, 600, -400);
            // The dots' mean (500, 384) must land on the ground's middle at height 1; without A
            // the character stays put.
            Send(1, 0, ir: new[] { 450, 384, 550, 384 });
            Frames(30);
            Assert.Equal(0, cursor.Position3D.X, 0);
            Assert.Equal(1, cursor.Position3D.Y);
            Assert.Equal(0, cursor.Position3D.Z, 0);
            Assert.Equal(600, Character(0).Position.X);

            // With A held, 30 frames must move it from (600, -400) toward the origin with X / 600
            // still equal to Z / -400, that is, on the straight line there.
            Send(1, 0, a: true, ir: new[] { 450, 384, 550, 384 });
            Frames(30);
            Vector3D position = Character(0).Position;
            Assert.True(position.X < 600 && position.X > 0 && position.Z > -400 && position.Z < 0, "A did not run toward the cursor");
            Assert.Equal(position.X / 600, position.Z / -400, 2);
        }

        [Fact]
        public void TwoPlayersACharacterAddTheirPushesAndEachHasAnArrow()
        {
            for (int i = 0; i < 4; i++)
            {
                Send(1, i);
            }
            PickInMenu(DpadMode, TwoPlayers, Reset);
            Assert.Equal("Header,2,2", LogLines()[0]);
            Assert.Equal(new[] { 0, 1 }, AvailableCharacters());
            Place(0, 0, 0);
            Place(1, 500, -400);

            // Wiimotes 0 and 1 both push character 0: Up (left) and Right (up) add to a diagonal
            // with -X equal to Z, while character 1 is not moved.
            Send(1, 0, dpad: Up);
            Send(1, 1, dpad: Right);
            Frames(60);

            Vector3D position = Character(0).Position;
            Assert.True(position.X < -50 && position.Z > 50, "the pushes did not add up");
            Assert.Equal(-position.X, position.Z, 2);
            Assert.Equal(new Vector3D(500, Character(1).Position.Y, -400), Character(1).Position);
            // Character 0 holds one arrow per pushing Wiimote in private fields: the left push
            // turned -90 degrees about Y, the up push 0.
            AnimatedMeshSceneNode[] arrows = Field<AnimatedMeshSceneNode[]>(Character(0), "arrowNodes");
            Assert.Equal(2, Field<int>(Character(0), "numOfArrows"));
            Assert.Equal(-90, arrows[0].Rotation.Y, 2);
            Assert.Equal(0, arrows[1].Rotation.Y, 2);
        }
    }
}
