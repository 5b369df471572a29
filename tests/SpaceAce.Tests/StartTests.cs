/*
 * Checks that Game.Start builds the front page for a player: the name shows in userLogin, the
 * front page is visible while the game canvas is collapsed, the board is 640 by 480, and each
 * listed name resolves. Calling Start with no argument gives "Guest".
 */
using System.Windows;
using Xunit;

namespace SpaceAce.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_ShowsTheFrontPageWithThePlayerAndEveryNamedElement()
        {
            var page = Game.Start("Ace");

            Assert.Equal("Ace", page.userLogin.Text);
            Assert.Equal(Visibility.Visible, page.GameFront.Visibility);
            Assert.Equal(Visibility.Collapsed, page.GameCanvas.Visibility);
            Assert.Equal(640, page.GameBoard.Width);
            Assert.Equal(480, page.GameBoard.Height);
            foreach (var name in new[]
            {
                "GameCanvas", "GameBoard", "GameFront", "userLogin", "score", "levelNo", "ElementGameMusic",
                "ElementFrontMusic", "ElementSounds", "LogoReady", "LogoGo", "gameOver", "yourWaveNo",
                "youHaveAHighScore", "yourHighScore", "gameOverPopupMessage", "FinishPopup", "helpDialog",
                "highscoresTableContainer", "GarbageClip", "helpBubble", "helpBubbleText", "leftBubblePointer",
                "helpClose", "FadeReadyIn", "FadeReadyOut", "FadeGoIn", "FadeGoOut", "FadeGameOut",
                "startGame", "moreGames", "gameoverButton", "highscoreSubmitButton",
            })
            {
                // FindName returns null when no element by that name is registered, so a renamed
                // or removed element fails here.
                Assert.NotNull(page.FindName(name));
            }

            Assert.Equal("Guest", Game.Start().userLogin.Text);
        }
    }
}
