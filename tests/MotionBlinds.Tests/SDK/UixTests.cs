/*
 * CPLLCSDKUIX: a device page joined from header, page, groups, open/close/stop buttons built from
 * the device settings, and footer is a well-formed UI definition document.
 */
using System.Linq;
using System.Xml.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace MotionBlinds.Tests
{
    public class UixTests
    {
        static string button(CPLLCSDKUIXButton b)
        {
            return CPLLCSDKUIX.uiBeginOfLine("Button", 18) + CPLLCSDKUIX.uiId(b.text) + CPLLCSDKUIX.uiAttribute(" icon", b.icon)
                + CPLLCSDKUIX.uiButtonLabel(b.uiText) + CPLLCSDKUIX.uiStatus(b.uiFeedback) + CPLLCSDKUIX.uiSecondaryLabel(b.uiMoving)
                + CPLLCSDKUIX.uiFixedBool(" enabled", b.active) + CPLLCSDKUIX.uiButtonAction(b.text) + CPLLCSDKUIX.uiEndofLine(true);
        }

        [Fact]
        public void A_device_page_with_groups_buttons_and_alerts_parses_as_XML()
        {
            // `hasClose` is false, so Close comes out with enabled "false", and the "translate:"
            // prefix on `uiOpen` is dropped, giving "{Open Label}".
            CPLLCSDKDeviceSettings s = new CPLLCSDKDeviceSettings
            {
                hasOpen = true, hasClose = false, iconOpen = "icOpen", iconClose = "icClose", iconStop = "icStop",
                textOpen = "Open", textClose = "Close", textStop = "Stop",
                uiOpen = "translate:Open Label", uiOpenFeedback = "Is Open", uiOpening = "Opening", uiClose = "Close Label",
                uiCloseFeedback = "Is Closed", uiClosing = "Closing", uiStop = "Stop Label", uiStopFeedback = "Stopped",
            };
            // `hasStop` on the device, not in the settings, makes the Stop button enabled.
            SOLNOTECBaseDeviceOpenCloseStop device = new SOLNOTECBaseDeviceOpenCloseStop { hasStop = true };
            // The header flags are passed in the order home, a second flag, click, tile and pin,
            // matching the theory below.
            string page = CPLLCSDKUIX.uiHeader(false, true, true, true, false)
                + CPLLCSDKUIX.uiPageBegin("Shade", "Kitchen", "level=1")
                + CPLLCSDKUIX.uiControlGroupBegin("Online") + CPLLCSDKUIX.uiButtonGroupBegin()
                + button(CPLLCSDKUIX.openButton(s)) + button(CPLLCSDKUIX.closeButton(s)) + button(CPLLCSDKUIX.stopButton(device, s))
                + CPLLCSDKUIX.uiButtonGroupEnd() + CPLLCSDKUIX.uiControlGroupEnd()
                + CPLLCSDKUIX.uiTile(false, true, "icOpen", "Status", "Refresh", "Settings", indent: 12)
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter(CPLLCSDKUIX.uiBeginOfLine("Alert", 6) + CPLLCSDKUIX.uiId("low") + CPLLCSDKUIX.uiEndofLine(true));

            XElement ui = XDocument.Parse(page).Root;
            Assert.Equal(new[] { "Header", "Pages", "Alerts" }, ui.Elements().Select(e => e.Name.LocalName));
            XElement p = ui.Element("Pages").Element("Page");
            // The subtitle is built from the page id as "Shade.subtitle", not from the title
            // "Kitchen".
            Assert.Equal(("Shade", "Kitchen", "Shade.subtitle", "level=1"), ((string)p.Attribute("id"), (string)p.Attribute("title"), (string)p.Attribute("subtitle"), (string)p.Attribute("inputParameters")));
            XElement group = p.Element("Controls").Element("ControlGroup");
            // The group's visibility is bound to "Online", written in braces.
            Assert.Equal("{Online}", (string)group.Attribute("visible"));
            // The labels are wrapped in braces, and the actions are built as "command:" plus each
            // button's text.
            Assert.Equal(new[] { "Open|icOpen|{Open Label}|{Is Open}|{Closing}|true|command:Open",
                                 "Close|icClose|{Close Label}|{Is Closed}|{Opening}|false|command:Close",
                                 "Stop|icStop|{Stop Label}|{Stopped}|{Stop Label}|true|command:Stop" },
                group.Element("ButtonGroup").Elements("Button").Select(b => string.Join("|", new[] { "id", "icon", "buttonLabel", "status", "secondaryLabel", "enabled", "buttonAction" }.Select(a => (string)b.Attribute(a)))));
            XElement tile = p.Element("Controls").Element("Tile");
            // The bare "Refresh" becomes a command and "Settings" becomes a page target.
            Assert.Equal(("command:Refresh", "page:Settings", "false"), ((string)tile.Attribute("action"), (string)tile.Attribute("navigation"), (string)tile.Attribute("home")));
            Assert.Equal("low", (string)ui.Element("Alerts").Element("Alert").Attribute("id"));
        }

        [Theory]
        [InlineData(false, false, true, true, "true", null)]
        [InlineData(false, false, true, false, "true", "false")]
        [InlineData(false, false, false, true, null, "false")]
        [InlineData(true, false, true, true, null, "false")]
        [InlineData(false, true, true, true, null, "false")]
        public void Home_or_pin_turn_click_and_tile_off_and_tile_needs_click(bool home, bool pin, bool click, bool tile, string clickAttribute, string tileOnly)
        {
            // A footer is appended so the header alone parses as a complete document.
            XElement header = XDocument.Parse(CPLLCSDKUIX.uiHeader(home, true, click, tile, pin) + CPLLCSDKUIX.uiFooter()).Root.Element("Header");
            XElement t = header.Element("Display").Element("Tile");
            // Example: click and tile give click="true" with no `tileOnly`; without tile,
            // `tileOnly` is "false"; home or pin removes click and sets `tileOnly` to "false".
            Assert.Equal((clickAttribute, tileOnly), ((string)t.Attribute("click"), (string)t.Attribute("tileOnly")));
            Assert.Equal(home ? "true" : "false", (string)header.Element("Navigation").Attribute("home"));
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("back", "back")]
        [InlineData("page:Setup", "page:Setup")]
        [InlineData("https://example.com", "https://example.com")]
        [InlineData("Setup", "page:Setup")]
        public void Navigation_targets_get_the_page_prefix_once(string target, string expected)
        {
            // Null, "back", targets that already have a prefix, and URLs are kept as they are, and
            // only a bare name gets "page:" added.
            Assert.Equal(expected, CPLLCSDKUIX.navigate(target));
        }
    }
}
