/*
 * Applies a country picked in the server menu: it maps the chosen item to an index, checks that
 * the choice is allowed and ready, saves it as the preference and, when a connection is live or
 * wanted in another location, switches the server. Every refusal path puts the menu back on the
 * current index, so the list never shows a choice that was not applied.
 */
namespace NORRORIO.VPN;

using System.Text.Json.Nodes;

internal sealed partial class MainWindow : Form {
    private async Task CommitServerChoice() {
        if (presentationPreview && !TestAccountMode) {
            return;
        }
        if (servers.SelectedItem is not ServerMenuItem item || busy || VpnAccount.IsGuest(VpnAccount.Effective())) {
            SelectServerIndex(selectedServerIndex);
            return;
        }
        string legacyLink = item.LegacyLink;
        // Legacy items are found by their link. A profile id, when present, overrides this with
        // the representative of all profiles that share its location.
        var selected = legacyLink != null ? Array.IndexOf(links, legacyLink) : -1;
        string? profileId = item.ProfileId;
        if (profileId != null) {
            var location = VpnAccountProfiles.Location(profileId);
            var candidates = accountProfiles.Where(profile => VpnAccountProfiles.Location(profile.Id) == location).ToArray();
            if (candidates.Length > 0) {
                selected = Array.IndexOf(accountProfiles, VpnAccountProfiles.LocationRepresentative(candidates));
            }
        }
        // The index must fall inside links whichever way it was found; otherwise the menu reverts.
        if (selected < 0 || selected >= links.Length) {
            SelectServerIndex(selectedServerIndex);
            return;
        }
        // With a live connection and both profile ids known, locations are compared, so picking
        // another profile in the connected location does not reconnect. Otherwise any index change
        // counts.
        bool connectedDifferent = active && item.ProfileId is string chosenProfile && connectedServer is string connectedId
            ? VpnAccountProfiles.Location(chosenProfile) != VpnAccountProfiles.Location(connectedId)
            : selected != selectedServerIndex;
        if (item.ProfileId != null && !VpnAccountProfiles.ReadyForChoice(accountProfiles[selected])) {
            SelectServerIndex(selectedServerIndex);
            return;
        }
        SelectServerIndex(selected);
        (VpnPreferences.Read() with { SelectedServer = selected, SelectedLocation = item.ProfileId != null ? VpnAccountProfiles.Location(item.ProfileId) : null }).Save();
        if (!active && !accountWanted && status.Text == "ВЫБЕРИТЕ СТРАНУ") {
            hint = "";
            status.Text = "ОТКЛЮЧЁН";
        }
        if (connectedDifferent && (active || accountWanted)) {
            await SwitchAccountServer(selected);
        }
    }
}
