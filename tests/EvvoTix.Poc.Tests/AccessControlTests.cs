/*
 * Tests of a per-device access table kept in a file under a temporary folder. Each test builds an
 * AccessControl over that folder, sets roles and permits or writes the file by hand, and checks
 * the permission that Effective gives for a source and a target device id. The fixed ids are short
 * lowercase hex strings, and the hand-edit test sets them against keys that lack that form.
 */
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

public class AccessControlTests
{
    const string A = "aa01", B = "bb02", C = "cc03";

    [Fact]
    public void Role_and_permits_decide_the_effective_permission()
    {
        using var dir = new TempDir();
        var acl = new AccessControl(dir.Path);
        acl.SetRole(A, AccessRole.Full);
        acl.SetPermits(A, B, AccessPerm.Control);

        // With a Full role, a Control permit alone is expected to yield See and View as well, and
        // the grant runs one way only: B gets nothing on A.
        Assert.Equal(AccessPerm.See | AccessPerm.View | AccessPerm.Control, acl.Effective(A, B));
        Assert.Equal(AccessPerm.None, acl.Effective(B, A));
        // A second instance reads the same file.
        Assert.Equal(acl.Effective(A, B), new AccessControl(dir.Path).Effective(A, B));

        acl.SetRole(A, AccessRole.Slave);
        // Making A a Slave is expected to drop its effective permission to None even though its
        // Control permit on B is still set.
        Assert.Equal(AccessPerm.None, acl.Effective(A, B));
    }

    [Fact]
    public void Hand_edits_are_read_and_bad_rows_dropped()
    {
        using var dir = new TempDir();
        var acl = new AccessControl(dir.Path);
        var before = acl.Version;
        // The file is written directly, without the class, and must still be picked up and raise
        // Version. The BAD row, the NOT-HEX target and A's entry for itself are all expected to
        // vanish, while the "tam" role with a view target leaves only View.
        File.WriteAllText(acl.FilePath, $$"""
            {"version":1,"devices":{
              "{{A}}":{"role":"tam","targets":{"{{B}}":["view"],"{{A}}":["all"],"NOT-HEX":["all"]} },
              "BAD":{"role":"full","targets":{"{{B}}":["all"]} } } }
            """);
        Assert.Equal(AccessPerm.View, acl.Effective(A, B));
        Assert.True(acl.Version > before);
        var all = acl.All();
        Assert.Equal([A], all.Keys);
        Assert.Equal([B], all[A].Targets.Keys);

        // Deleting the file revokes everything, and Version moves on so watchers see it.
        var loaded = acl.Version;
        File.Delete(acl.FilePath);
        Assert.Equal(AccessPerm.None, acl.Effective(A, B));
        Assert.True(acl.Version > loaded);

        // A file that is not valid JSON is expected to grant nothing.
        File.WriteAllText(acl.FilePath, "{ broken");
        Assert.Equal(AccessPerm.None, acl.Effective(A, B));
    }

    [Fact]
    public void Migrate_runs_once_and_forget_removes_every_row()
    {
        using var dir = new TempDir();
        var acl = new AccessControl(dir.Path);
        // Migrate returns true only on its first call. Each tuple holds a device id, an old role
        // name and a flag, and the result gives viewer A See, View, Control and Login on host B.
        Assert.True(acl.Migrate([(A, "viewer", false), (B, "host", false), (C, "host", true)]));
        Assert.False(acl.Migrate([(A, "viewer", false)]));
        Assert.Equal(AccessPerm.See | AccessPerm.View | AccessPerm.Control | AccessPerm.Login, acl.Effective(A, B));
        Assert.Equal(AccessPerm.None, acl.Effective(A, C)); // manual devices are left out
        Assert.Equal(AccessPerm.None, acl.Effective(B, B));

        // Forget on B is expected to remove both B's own row and every target entry that names B.
        acl.Forget(B);
        Assert.Empty(acl.EntryFor(A).Targets);
        Assert.False(acl.All().ContainsKey(B));
    }
}
