/*
 * Runs the mod in the test game and checks its log lines and its per-frame lens reports. Each test
 * gives Run a semicolon-separated command script and, where needed, preference lines, then reads
 * the reports of its frame commands from Frames in the order they ran. Near and Forward compare
 * expected lens numbers with a report, and Off is the ending expected while first person is off.
 */
using System.IO;
using System.Linq;
using Xunit;
using static MotoFirstPerson.Tests.StandInGame;

namespace MotoFirstPerson.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Ride the street motorcycle, press V and run one frame, which leaves bike first person
        /// on; later tests use this as a prefix.
        /// </summary>
        private const string Bike = "ride s1_street_motorcycle;key V;frame";

        [Fact]
        public void LoadsWritesItsSettingsAndUsesTheEditedKey()
        {
            string dir = Folder();
            // A new folder has no preferences file, so the defaults apply and the save that
            // follows loading writes the file.
            string[] output = RunIn(dir, "");
            Assert.Contains("[MotoFirstPerson] MotoFirstPerson loaded. Press [V] on a motorcycle for first person.", output);
            Assert.Contains("[MotoFirstPerson] Chassis not installed: this mod also gives cars a first person view.", output);
            string cfg = Path.Combine(dir, "UserData", "MelonPreferences.cfg");
            string[] lines = File.ReadAllLines(cfg);
            Assert.Equal("[MotoFirstPerson]", lines[0]);
            // Save writes the header first and then each entry as Name = value, so this count is
            // the number of entries written.
            Assert.Equal(11, lines.Count(l => l.Contains(" = ")));

            // Key names are read case-insensitively with spaces trimmed.
            File.WriteAllLines(cfg, lines.Select(l => l.StartsWith("ToggleKey") ? "ToggleKey = \" f6 \"" : l));
            // Stored trims the line and then the quotes, which leaves ' f6 ' with its spaces. V
            // then does nothing, so the first report is Off, and F6 turns first person on.
            output = RunIn(dir, "ride s1_street_motorcycle;key V;frame;key F6;frame");
            Assert.Contains("[MotoFirstPerson] MotoFirstPerson loaded. Press [F6] on a motorcycle for first person.", output);
            Assert.EndsWith(Off, Frames(output)[0]);
            Assert.EndsWith("near 0.03 DisableHead True shadow-only 2", Frames(output)[1]);
        }

        [Theory]
        [InlineData("Banana")]
        [InlineData("")]
        [InlineData("None")]
        public void AnUnusableKeyNameWarnsAndKeepsV(string name)
        {
            // None is a name the Key enum has, so it has to be refused by its value and not only
            // when parsing fails.
            string[] output = Run("", $"ToggleKey = \"{name}\"");
            Assert.Contains($"[MotoFirstPerson] [Warning] ToggleKey '{name}' is not a valid key name, using V.", output);
            Assert.Contains("[MotoFirstPerson] MotoFirstPerson loaded. Press [V] on a motorcycle for first person.", output);
        }

        [Fact]
        public void TheKeyTurnsBikeFirstPersonOnAtTheHeadAndOffAgainButNotWhileTyping()
        {
            string[] output = Run("ride s1_street_motorcycle;frame;key V;frame;key V;frame;typing on;key V;frame");
            string[] frames = Frames(output);
            Assert.EndsWith(Off, frames[0]);
            // Head bone (0, 1.52, -0.16) + (0, BikeEyeUp, BikeEyeForward), looking along the bike.
            Near(new[] { 0f, 1.6f, -0.06f, 0f, 0f, 1f, 0f, 1f, 0f }, frames[1]);
            // Only the two small enabled renderers at the head become shadow-only.
            Assert.EndsWith("near 0.03 DisableHead True shadow-only 2", frames[1]);
            Assert.Contains("[MotoFirstPerson] First person on (V pressed) on s1_street_motorcycle as Bike.", output);
            Assert.Contains("[MotoFirstPerson] First person off (V pressed).", output);
            // Switching off puts the lens back exactly where the game's own camera had it, and a V
            // pressed while typing changes nothing.
            Assert.Equal(frames[0], frames[2]);
            Assert.Equal(frames[0], frames[3]);
        }

        [Theory]
        [InlineData("pocket_Motorcycle", "Bike")]
        [InlineData("kids_bicycle", "Bike")]
        [InlineData("motorcycle_trailer", "Car")]
        public void BikesAreKnownByTheirCodesSuffix(string code, string kind)
        {
            // The code's ending decides, in any letter case: pocket_Motorcycle ends in motorcycle
            // and kids_bicycle ends in bicycle, while motorcycle_trailer only begins with
            // motorcycle and so counts as a car.
            Assert.Contains($"[MotoFirstPerson] First person on (V pressed) on {code} as {kind}.", Run($"ride {code};key V;frame"));
        }

        [Fact]
        public void TheNearClipIsOnlyEverLowered()
        {
            // A NearClip of 0.5 is above the camera's 0.3, so the report keeps 0.3, while the head
            // is still hidden as in the default case.
            Assert.EndsWith("near 0.3 DisableHead True shadow-only 2", Frames(Run(Bike, "NearClip = 0.5"))[0]);
        }

        [Fact]
        public void CarsGetTheEyeAboveTheSeatWithTheHeadShownUnlessRefused()
        {
            string[] frames = Frames(Run("ride van;key V;frame"));
            // Seat (0, 0.8, -0.2) + (0, CarEyeUp, CarEyeForward).
            Near(new[] { 0f, 1.5f, -0.2f }, frames[0]);
            Assert.EndsWith("near 0.03 DisableHead False shadow-only 0", frames[0]);

            string[] output = Run("ride van;key V;frame", "CarsWithoutChassis = false");
            Assert.Contains("[MotoFirstPerson] Chassis not installed and CarsWithoutChassis is off: first person on bikes only.", output);
            Assert.EndsWith(Off, Frames(output)[0]);
        }

        [Theory]
        [InlineData("1", 0f, 0.9397f, 0.342f)]
        [InlineData("0", 0f, 1f, 0f)]
        public void TheCameraFollowsTheVehicleLeaningAsSet(string lean, float upX, float upY, float upZ)
        {
            // Euler(0, 90, 20) first rolls 20 degrees about Z, taking the eye (0, 1.6, -0.06) to
            // (-0.547, 1.5035, -0.06) and up to (-0.342, 0.9397, 0). It then turns 90 degrees
            // about Y, mapping (x, y, z) to (z, y, -x). Adding the pose (3, 1, -2) gives the
            // expected position. With FollowLean 0 the position stays the same, but up stays world
            // up.
            string[] frames = Frames(Run(Bike + ";pose 3 1 -2 0 90 20;frame", "FollowLean = " + lean));
            // The eye (0, 1.6, -0.06) on the vehicle turned 90 degrees and rolled 20, at (3, 1, -2).
            Near(new[] { 2.94f, 2.5035f, -1.4528f, 1f, 0f, 0f, upX, upY, upZ }, frames[1]);
        }

        [Fact]
        public void TheMouseLooksAroundScaledByBothSensitivities()
        {
            string[] frames = Frames(Run(Bike + ";sensitivity 2;mouse 10 0;frame;mouse 0 -5;frame"));
            // 0.6 x 1 x 2 per unit: 12 degrees right, then 6 down.
            Forward(new[] { 0.2079f, 0f, 0.9781f }, frames[1]);
            Forward(new[] { 0.2068f, -0.1045f, 0.9728f }, frames[2]);
        }

        [Fact]
        public void LookIsClampedOnlyWhileLockedAndNotTypingAndEverySwitchRecentres()
        {
            string[] frames = Frames(Run(Bike + ";mouse 1000 1000;frame;cursor free;mouse -50 0;frame;cursor locked;typing on;mouse -50 0;frame;" +
                                         "typing off;key V;frame;key V;frame"));
            // Yaw 130 right, pitch 70 up.
            float[] clamped = { 0.262f, 0.9397f, -0.2198f };
            // Frames 1 to 3 follow the huge move, the move with the cursor free and the move while
            // typing. Yaw 130 and pitch 70 give forward (sin 130° cos 70°, sin 70°, cos 130° cos
            // 70°). Frame 5 comes after V off and on again and looks straight ahead.
            Forward(clamped, frames[1]);
            Forward(clamped, frames[2]);
            Forward(clamped, frames[3]);
            Forward(new[] { 0f, 0f, 1f }, frames[5]);
        }

        [Fact]
        public void TheViewLeftInFirstPersonIsRememberedUntilSwitchedOff()
        {
            // First person is still on at the exit. Riding the bicycle, and then changing straight
            // to the motorcycle, each bring it back. Once V has turned it off, a later ride stays
            // off.
            string[] output = Run(Bike + ";exit;frame;ride s1_offroad_bicycle;frame;ride s1_street_motorcycle;frame;key V;frame;exit;ride s1_offroad_bicycle;frame");
            Assert.Contains("[MotoFirstPerson] First person on (remembered view) on s1_offroad_bicycle as Bike.", output);
            Assert.Contains("[MotoFirstPerson] First person on (remembered view) on s1_street_motorcycle as Bike.", output);
            Assert.Equal(2, output.Count(l => l.Contains("(remembered view)")));
            Assert.EndsWith(Off, Frames(output).Last());

            output = Run(Bike + ";exit;ride s1_offroad_bicycle;frame", "RememberView = false");
            Assert.EndsWith(Off, Frames(output).Last());
        }

        [Theory]
        [InlineData("exit", "exited vehicle")]
        [InlineData("ride s1_offroad_bicycle", "changed vehicle")]
        [InlineData("unload Main", "world unloaded")]
        public void LeavingFirstPersonRestoresTheCameraAndHead(string command, string reason)
        {
            // RememberView is off, so nothing comes back afterwards; each way out must restore the
            // game camera and the head by itself, which Off checks.
            string[] output = Run(Bike + $";{command};frame", "RememberView = false");
            Assert.Contains($"[MotoFirstPerson] First person off ({reason}).", output);
            Assert.EndsWith(Off, Frames(output).Last());
        }

        [Fact]
        public void ChassisKeepsItsCarsAndTakesOverWithItsOwnFirstPerson()
        {
            // The van has a Chassis profile, so V does nothing there (frame 0). The pickup has
            // none and gets the car view (frame 1). First person then carries over to the
            // motorcycle in bike style (frame 2), and Chassis's own first person ends it (frame
            // 3).
            string[] output = Run("chassis profile van;ride van;key V;frame;ride pickup;key V;frame;ride s1_street_motorcycle;frame;chassis fp on;frame", chassis: true);
            Assert.Contains("[MotoFirstPerson] Chassis found (FirstPersonActive ok, For() ok). " +
                            "Chassis keeps first person for its cars; this mod covers bikes and cars without a Chassis profile.", output);
            string[] frames = Frames(output);
            Assert.EndsWith(Off, frames[0]);
            Assert.EndsWith("near 0.03 DisableHead False shadow-only 0", frames[1]);
            Assert.EndsWith("near 0.03 DisableHead True shadow-only 2", frames[2]);
            Assert.Contains("[MotoFirstPerson] First person off (Chassis first person took over).", output);
            Assert.EndsWith(Off, frames[3]);
        }
    }
}
