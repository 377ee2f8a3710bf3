/*
 * Checks that setting a property through ObservableObject.Set raises PropertyChanged only when the
 * stored value actually changes.
 */
using System.Collections.Generic;
using Xunit;

namespace PrireRel.Tests {
    public class ObservableObjectTests {
        private sealed class Thing : ObservableObject {
            private string name;
            public string Name { get { return name; } set { Set(ref name, value); } }
        }

        [Fact]
        public void OnlyAChangeIsRaised() {
            var thing = new Thing();
            var raised = new List<string>();
            thing.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // Null over null and "a" over "a" raise nothing, so only the two real changes are
            // recorded.
            thing.Name = null;
            thing.Name = "a";
            thing.Name = "a";
            thing.Name = null;
            Assert.Equal(new[] { "Name", "Name" }, raised);
        }
    }
}
