/*
 * Drives the game's on-screen text and menus with the Irrlicht video driver and GUI font, as a
 * small state machine keyed by the screen that is currently shown. Game code picks a screen with
 * one of the Show methods, then calls Update and Render once per frame in that order: Update
 * rebuilds the cached strings and reads menu input, and Render draws whatever Update prepared.
 * Init must run first, because it takes the device, driver, input and font from Game and fills the
 * debug buffers that both per-frame methods use. The pause menu reports the player's choice
 * through read-only flags and settable properties that the caller polls after Update.
 */
using System.Text;
using IrrlichtNETCP;
using Garmelia.FinderKeeperServer.GameObject;
using Garmelia.FinderKeeperServer.Input;


namespace Garmelia.FinderKeeperServer
{
    class Screen
    {
        /// <summary>
        /// Selects which branch Update and Render take. No Show method selects BlankScreen or
        /// MainMenuScreen, and no case handles them, so on those screens only the debug overlay can
        /// appear.
        /// </summary>
        enum ScreenStatusType : byte
        {
            BlankScreen,
            InitScreen,
            ResetScreen,
            PlayScreen,
            PauseScreen,
            MainMenuScreen
        }


        private SceneManager sceneManager;
        private VideoDriver videoDriver;
        private IrrlichtDevice irrDevice;
        private BasicInput basicInput;
        private GUIFont font;
        private StringBuilder inputStatus;
        private StringBuilder scoreStatus;
        private Color textColor;
        private bool isPrintDebugData;
        private InputManager.WiimoteData[] debugWiimoteData;
        private StringBuilder[] debugWiimoteStatus;
        /// <summary>
        /// Assigned only when an Init or Reset screen has been updated, so the score loop on the
        /// play screen relies on one of those screens having run at least one Update first.
        /// </summary>
        private CharacterManager playerList;
        private ScreenStatusType currentDisplayedScreen;
        /// <summary>
        /// Counts Update calls since the last Show call. Only the value 0 is tested, so the Init
        /// and Reset screen setup runs once per Show.
        /// </summary>
        private int screenTicker;
        private Color colorHilite;
        private Color colorMenuItem;
        private byte numOfMenuItem;
        /// <summary>
        /// Index of the highlighted pause menu item, kept within 0..numOfMenuItem-1 by the
        /// wraparound in Update.
        /// </summary>
        private byte hiliteMenuItem;
        /// <summary>
        /// Parallel arrays indexed by menu item: where each item is drawn on screen and which
        /// region of menuText it is cut from.
        /// </summary>
        private Position2D[] menuItemPosition;
        private Rect[] menuItemSourceRect;
        private Texture menuText;
        private Rect menuRect;
        private Color menuBackgroundColor;
        /// <summary>
        /// Set by the pause menu for the caller to read. They are cleared only while the pause
        /// screen updates, so a value set on the frame that leaves pause stays until the pause
        /// screen updates again.
        /// </summary>
        private bool isSelectExitGame;
        private bool isSelectUnpauseGame;
        private bool isSelectResetGame;
        private int numOfPlayersPerGameCharacter;
        private InputManager.InputSourceType inputModeSelection;

        public bool PrintDebugData
        {
            get { return isPrintDebugData; }
            set { isPrintDebugData = value; }
        }

        public InputManager.InputSourceType InputModeSelection
        {
            get { return inputModeSelection; }
            set { inputModeSelection = value; }
        }

        public bool IsSelectExitGame
        {
            get { return isSelectExitGame; }
        }

        public bool IsSelectUnpauseGame
        {
            get { return isSelectUnpauseGame; }
        }

        public bool IsSelectResetGame
        {
            get { return isSelectResetGame; }
        }

        public int NumOfPlayersPerGameCharacter
        {
            get { return numOfPlayersPerGameCharacter;  }
            set { numOfPlayersPerGameCharacter = value; }
        }


        /// <summary>
        /// Returns 0 on success or -1 when the font cannot be loaded. In that case the string
        /// buffers and menu tables are not built, so Update and Render must not be called.
        /// </summary>
        public int Init()
        {
            int index;

            irrDevice = Game.IrrlichtDevice;
            sceneManager = Game.SceneManager;
            videoDriver = Game.VideoDriver;
            basicInput = Game.BasicInput;

            /* for debug purpose */
            debugWiimoteData = new InputManager.WiimoteData[InputManager.MaxConnectedWiimotes];
            debugWiimoteStatus = new StringBuilder[InputManager.MaxConnectedWiimotes];
            
            // Keeps one WiimoteData reference per possible Wiimote, and Update re-reads its fields
            // every frame. Each status buffer is pre-sized for one line of text.
            for (index = 0; index < InputManager.MaxConnectedWiimotes; index++)
            {
                debugWiimoteData[index] = Game.WiimoteManager.GetWiimoteData(index);
                debugWiimoteStatus[index] = new StringBuilder();
                debugWiimoteStatus[index].EnsureCapacity(80);
            }

            font = irrDevice.GUIEnvironment.GetFont("data/myfont.xml");
            if (font == null)
                return -1;

            textColor = new Color(125, 0, 0, 0);

            inputStatus = new StringBuilder();
            inputStatus.EnsureCapacity(32);
            // The prefix is exactly 8 characters, which is what lets Update truncate to Length 8
            // and keep it.
            inputStatus.Append("Input : ");

            scoreStatus = new StringBuilder();
            scoreStatus.EnsureCapacity(64);

            currentDisplayedScreen = ScreenStatusType.BlankScreen;
            screenTicker = 0;
            
            /* menu related */
            menuText = null;
            inputModeSelection = InputManager.InputSourceType.WiimoteDpad;
            colorHilite = new Color(255, 135, 135, 135);
            colorMenuItem = new Color(255, 255, 255, 255);
            hiliteMenuItem = 0;
            // Nine items: 0 to 3 choose an input mode, 4 and 5 set players per character, 6 exits,
            // 7 resets, 8 unpauses. The switch in Update depends on this order.
            numOfMenuItem = 9;
            menuItemPosition = new Position2D[numOfMenuItem];
            menuItemPosition[0] = new Position2D(50,60);
            menuItemPosition[1] = new Position2D(50,90);
            menuItemPosition[2] = new Position2D(50,120);
            menuItemPosition[3] = new Position2D(50,150);
            menuItemPosition[4] = new Position2D(50,200);
            menuItemPosition[5] = new Position2D(48,230);
            menuItemPosition[6] = new Position2D(48,280);
            menuItemPosition[7] = new Position2D(48,310);
            menuItemPosition[8] = new Position2D(48,340);
            menuItemSourceRect = new Rect[numOfMenuItem];
            menuItemSourceRect[0] = new Rect(0,54,255,93);
            menuItemSourceRect[1] = new Rect(0,94,255,133);
            menuItemSourceRect[2] = new Rect(0,134,255,173);
            // Item 3 takes its image from the lowest strip of the texture instead of following
            // item 2, so the on-screen order and the texture order differ.
            menuItemSourceRect[3] = new Rect(0,374,255,413);
            menuItemSourceRect[4] = new Rect(0,174,255,213);
            menuItemSourceRect[5] = new Rect(0,214,255,253);
            menuItemSourceRect[6] = new Rect(0,254,255,293);
            menuItemSourceRect[7] = new Rect(0,294,255,333);
            menuItemSourceRect[8] = new Rect(0,334,255,373);
            menuRect = new Rect(50,50,550,550);
            menuBackgroundColor = new Color(255,255,194,15);

            return 0;
        }

        public int Deinit()
        {
            int index;

            for (index = 0; index < InputManager.MaxConnectedWiimotes; index++)
            {
                debugWiimoteData[index] = null;
                debugWiimoteStatus[index] = null;
            }
            debugWiimoteData = null;
            debugWiimoteStatus = null;
            inputStatus = null;
            scoreStatus = null;
            font = null;
            basicInput = null;
            irrDevice = null;
            sceneManager = null;
            videoDriver = null;
            
            return 0;
        }

        /// <summary>
        /// Always returns 0. It prepares text for Render instead of drawing, so Render shows
        /// whatever the latest Update built.
        /// </summary>
        public int Update()
        {
            int index;
            SimpleChar singlePlayer;
            
            switch (currentDisplayedScreen)
            {
                case ScreenStatusType.PlayScreen:
                    // Clears the buffer and refills it each frame. A slot with an available
                    // character adds "Player" with the slot number plus one, so index 0 with score
                    // 10 gives "Player1=10" followed by four spaces. Empty or unavailable slots
                    // are skipped.
                    scoreStatus.Length = 0;
                    for (index = 0; index < CharacterManager.MaxNumOfCharacters; index++)
                    {
                        singlePlayer = playerList.GetCharacter(index);
                        if (singlePlayer != null)
                        {
                            if (singlePlayer.Available)
                                scoreStatus.Append("Player" + (index + 1) + "=" + singlePlayer.Score + "    ");
                        }
                    }
                    break;
                
                case ScreenStatusType.InitScreen:
                case ScreenStatusType.ResetScreen:
                    // Runs once per Show: it loads the menu texture only if it is not already
                    // cached, and it takes the character list used later by the play screen.
                    if (screenTicker == 0)
                    {
                        if (menuText == null)
                        {
                            menuText = videoDriver.GetTexture("media/gameText.png");
                        }

                        playerList = Game.CharacterManager;
                        screenTicker++;
                    }
                    break;

                case ScreenStatusType.PauseScreen:
                    // Moves the highlight on release, not while the button is held, so each press
                    // moves one item. With 9 items, Down from 8 wraps to 0 and Up from 0 wraps to
                    // 8.
                    if (basicInput.DirectionDownJustReleased)
                    {
                        if (hiliteMenuItem < numOfMenuItem - 1)
                        {
                            hiliteMenuItem++;
                        }
                        else
                        {
                            hiliteMenuItem = 0;
                        }
                    }
                    else if (basicInput.DirectionUpJustReleased)
                    {
                        if (hiliteMenuItem > 0)
                        {
                            hiliteMenuItem--;
                        }
                        else
                        {
                            hiliteMenuItem = (byte)(numOfMenuItem-1);
                        }
                    }

                    // Cleared on every pause frame so that each flag is true for at most one
                    // Update after the button that set it.
                    isSelectUnpauseGame = false;
                    isSelectExitGame = false;
                    isSelectResetGame = false;
                    // Select acts on the highlighted item. Input mode and player count are only
                    // stored for the caller, while items 6 to 8 raise a flag. Back acts as unpause
                    // whatever the highlight.
                    if (basicInput.ButtonSelectJustReleased)
                    {
                        switch (hiliteMenuItem)
                        {
                            case 0:
                                inputModeSelection = InputManager.InputSourceType.WiimoteIR;
                                break;
                            case 1:
                                inputModeSelection = InputManager.InputSourceType.WiimoteAccelerometer;
                                break;
                            case 2:
                                inputModeSelection = InputManager.InputSourceType.WiimoteDpad;
                                break;
                            case 3:
                                inputModeSelection = InputManager.InputSourceType.JoystickKeyboard;
                                break;
                            case 4:
                                numOfPlayersPerGameCharacter = 1;
                                break;
                            case 5:
                                numOfPlayersPerGameCharacter = 2;
                                break;
                            case 6:
                                isSelectExitGame = true;
                                break;
                            case 7:
                                isSelectResetGame = true;
                                break;
                            case 8:
                                isSelectUnpauseGame = true;
                                break;
                        }
                    }
                    else if (basicInput.ButtonBackJustReleased)
                    {
                        isSelectUnpauseGame = true;
                    }
                    break;
                    
            }


            if (isPrintDebugData)
            {
                // Cutting the length to 8 keeps the "Input : " prefix and drops last frame's
                // direction lines before this frame's are appended.
                inputStatus.Length = 8;
                if (basicInput.DirectionDown)
                    inputStatus.Append("Direction Down is pressed\n");
                if (basicInput.DirectionUp)
                    inputStatus.Append("Direction Up is pressed\n");
                if (basicInput.DirectionLeft)
                    inputStatus.Append("Direction Left is pressed\n");
                if (basicInput.DirectionRight)
                    inputStatus.Append("Direction Right is pressed\n");

                for (index = 0; index < InputManager.MaxConnectedWiimotes; index++)
                {
                    InputManager.WiimoteData dataTemp;

                    debugWiimoteStatus[index].Length = 0;
                    dataTemp = debugWiimoteData[index];
                    // An unavailable Wiimote keeps an empty line, because its buffer was cleared
                    // just above.
                    if (!dataTemp.isAvailable)
                        continue;

                    if (dataTemp.buttonA)
                        debugWiimoteStatus[index].Append("[A]");
                    if (dataTemp.buttonB)
                        debugWiimoteStatus[index].Append("[B]");
                    if (dataTemp.dpadUp)
                        debugWiimoteStatus[index].Append("[Up]");
                    if (dataTemp.dpadDown)
                        debugWiimoteStatus[index].Append("[Down]");
                    if (dataTemp.dpadLeft)
                        debugWiimoteStatus[index].Append("[Left]");
                    if (dataTemp.dpadRight)
                        debugWiimoteStatus[index].Append("[Right]");
                    // Each accelerometer value is right-aligned in a 4-character field so the
                    // columns stay steady as numbers change. IR points are added only while they
                    // are active.
                    debugWiimoteStatus[index].AppendFormat(" ({0, 4},{1, 4},{2, 4}) ", dataTemp.X, dataTemp.Y, dataTemp.Z);
                    if (dataTemp.isIr1Active)
                        debugWiimoteStatus[index].AppendFormat("IR1:{0},{1} ", dataTemp.IR1X, dataTemp.IR1Y);
                    if (dataTemp.isIr2Active)
                        debugWiimoteStatus[index].AppendFormat("IR2:{0},{1} ", dataTemp.IR2X, dataTemp.IR2Y);

                }
            }
            return 0;
        }

        /// <summary>
        /// Always returns 0. The switch draws the screen-specific content first and the debug
        /// overlay last, so the overlay sits on top.
        /// </summary>
        public int Render()
        {
            switch (currentDisplayedScreen)
            {
                case ScreenStatusType.PlayScreen:
                    font.Draw(scoreStatus.ToString(), new Position2D(5, 50), new Color(255, 0, 0, 0), false, false);
                    font.Draw("Time=" + Game.Timer, new Position2D(470, 10), new Color(255,0,0,0), false, false);
                    break;

                case ScreenStatusType.InitScreen:
                case ScreenStatusType.ResetScreen:
                    // Draws the top 200x54 region of the menu texture into a same-sized area at
                    // 400,300. It uses the texture that Update loaded on the first frame after the
                    // Show call.
                    videoDriver.Draw2DImage(menuText, new Rect(400,300,600,354), new Rect(0,0,200,54), colorHilite, true);
                    break;

                case ScreenStatusType.PauseScreen:
                    DrawPauseMenu();
                    break;
            }

            /* debug */
            if (isPrintDebugData)
            {
                string tmpValue;

                tmpValue = "[" + videoDriver.Name + "] FPS:";

                tmpValue += videoDriver.FPS.ToString();

                font.Draw(tmpValue, new Position2D(5, 700), textColor, false, false);
                
                font.Draw(inputStatus.ToString(), new Position2D(5, 750), textColor, false, false);
                
                // One line per Wiimote slot, 20 pixels apart from y 100. Slot 2, for example, is
                // drawn at y 140.
                for (int i = 0; i < InputManager.MaxConnectedWiimotes; i++)
                {
                    font.Draw(debugWiimoteStatus[i].ToString(), new Position2D(5, 100 + i * 20), textColor, false, false);
                }
            }
            return 0;
        }


        /// <summary>
        /// Each Show method resets screenTicker so the chosen screen's one-time setup in Update
        /// runs again.
        /// </summary>
        public void ShowInitScreen()
        {
            currentDisplayedScreen = ScreenStatusType.InitScreen;
            screenTicker = 0;
        }

        public void ShowResetScreen()
        {
            currentDisplayedScreen = ScreenStatusType.ResetScreen;
            screenTicker = 0;
        }

        public void ShowPlayScreen()
        {
            currentDisplayedScreen = ScreenStatusType.PlayScreen;
            screenTicker = 0;
        }

        public void ShowPauseScreen()
        {
            currentDisplayedScreen = ScreenStatusType.PauseScreen;
            screenTicker = 0;
            // The highlight starts on the first item each time the game pauses. The last selection
            // flags are not cleared here.
            hiliteMenuItem = 0;
        }


        /* private functions */
        void DrawPauseMenu()
        {
            // The background rectangle is drawn first so the item images appear over it. Only the
            // highlighted item uses colorHilite, and all the others use colorMenuItem.
            videoDriver.Draw2DRectangle(menuRect, menuBackgroundColor);
            for (int i = 0; i < numOfMenuItem; i++)
            {
                if (i == hiliteMenuItem)
                {
                    videoDriver.Draw2DImage(menuText, menuItemPosition[i], menuItemSourceRect[i], colorHilite, true);
                }
                else
                {
                    videoDriver.Draw2DImage(menuText, menuItemPosition[i], menuItemSourceRect[i], colorMenuItem, true);
                }
            }
        }
    }
}
