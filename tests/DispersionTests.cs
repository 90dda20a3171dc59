/*
 * Tests that the inbox empties itself into nearby chests. Each test places an inbox and chests at
 * set distances, advances one second of game time and compares item counts. Items go only to
 * chests that already hold that item, nearest first. Excluded chests, and an inbox that is
 * disabled or in use, move nothing.
 */
using UnityEngine;
using Xunit;
using P = RenlaBex.RoboticInbox.RoboticInboxPlugin;

namespace RenlaBex.RoboticInbox.Tests;

public class DispersionTests
{
    [Fact]
    public void The_inbox_moves_items_into_chests_in_range_that_already_hold_them()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f, ("Wood", 30), ("Stone", 7));
        var near = player.Chest(10f, ("Wood", 5));
        var far = player.Chest(30f, ("Wood", 5));
        Engine.Frame(1f);
        // The default range is 20 m, so the chest at 10 m takes all 30 Wood while the one at 30 m
        // keeps its 5. Stone stays because no chest holds any.
        Assert.Equal((0, 35, 5), (inbox.Count("Wood"), near.Count("Wood"), far.Count("Wood")));
        Assert.Equal(7, inbox.Count("Stone"));
    }

    [Fact]
    public void The_nearest_chest_fills_first_and_the_rest_goes_on()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f, ("Wood", 30));
        var next = player.Chest(8f, ("Wood", 1));
        var nearest = player.Chest(4f, ("Wood", 45), ("Stone", 450));
        Engine.Frame(1f);
        // Only 5 Wood fit the chest at 4 m, bringing it to 50. The other 25 go on to the chest at
        // 8 m (1 + 25 = 26).
        Assert.Equal((50, 26, 0), (nearest.Count("Wood"), next.Count("Wood"), inbox.Count("Wood")));
    }

    [Fact]
    public void Nothing_goes_into_inboxes_tombstones_or_chests_in_use_not_owned_stale_locked_or_empty()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f, ("Wood", 30));
        var chests = new[] { player.Inbox(2f, ("Wood", 1)), player.Chest(3f, ("Wood", 1)), player.Chest(4f, ("Wood", 1)),
                             player.Chest(5f, ("Wood", 1)), player.Chest(6f, ("Wood", 1)), player.Chest(7f, ("Wood", 1)) };
        // Each chest holds one Wood and would qualify but for one change: being an inbox, a
        // tombstone, in use, owned by another peer, having a bool set on its ZDO, or private to
        // another creator.
        chests[1].gameObject.AddComponent<TombStone>();
        chests[2].SetInUse(true);
        chests[3].Zdo().SetOwner(12345);
        chests[4].Zdo().Set(1, true);
        chests[5].m_privacy = Container.PrivacySetting.Private;
        chests[5].GetComponent<Piece>().SetCreator(42);
        // The empty chest is the nearest of all, yet it holds no Wood, so it takes nothing.
        var empty = player.Chest(1f);
        Engine.Frame(1f);
        Assert.All(chests, c => Assert.Equal(1, c.Count("Wood")));
        Assert.Equal((30, 0), (inbox.Count("Wood"), empty.Count("Wood")));
    }

    [Fact]
    public void Nothing_moves_while_disabled_or_out_of_an_inbox_in_use()
    {
        var player = Host.NewSession(() => P.Enabled.Value = false);
        var inbox = player.Inbox(0f, ("Wood", 30));
        var chest = player.Chest(5f, ("Wood", 1));
        Engine.Frame(1f);
        Assert.Equal(30, inbox.Count("Wood"));
        P.Enabled.Value = true;
        // Once enabled, an inbox in use still keeps its items; they move on the first frame after
        // it is released.
        inbox.SetInUse(true);
        Engine.Frame(1f);
        Assert.Equal(30, inbox.Count("Wood"));
        inbox.SetInUse(false);
        Engine.Frame(1f);
        Assert.Equal(31, chest.Count("Wood"));
    }
}
