/*
 * Checks which properties the Copy extension writes from one object onto another: plain values and
 * byte arrays are copied, list properties are left alone, and properties whose ODataNotUpdate mark
 * is true are skipped, including a marked base property that Derived overrides without the mark.
 */
using Substantive.AspNetCore.OData;
using Substantive.ComponentModel.Attributes;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// The property copy that PUT uses
/// </summary>
public class ModelExtensionsTests
{
    public class Base
    {
        [ODataNotUpdate]
        public virtual int Added { get; set; }
    }

    public class Derived : Base
    {
        public override int Added { get; set; }

        public string Name { get; set; }

        public byte[] Data { get; set; }

        public List<int> Items { get; set; }

        [ODataNotUpdate]
        public string Locked { get; set; }

        [ODataNotUpdate(false)]
        public string Unlocked { get; set; }
    }

    [Fact]
    public void CopySkipsCollectionsAndMarkedProperties()
    {
        // Every property differs between the two objects, so each assertion shows whether Copy
        // wrote that property into to.
        var from = new Derived { Added = 1, Name = "new", Data = new byte[] { 1 }, Items = new List<int> { 1 }, Locked = "new", Unlocked = "new" };
        var to = new Derived { Added = 2, Name = "old", Data = new byte[] { 2 }, Items = new List<int> { 2 }, Locked = "old", Unlocked = "old" };

        from.Copy(to);

        Assert.Equal("new", to.Name);
        Assert.Equal(new byte[] { 1 }, to.Data);
        Assert.Equal(new List<int> { 2 }, to.Items);
        Assert.Equal("old", to.Locked);
        Assert.Equal("new", to.Unlocked);
        Assert.Equal(2, to.Added);
    }
}
