/*
 * Checks Messenger, which sends a notification by its key string to the callbacks registered under
 * that key, each taking a typed parameter.
 */
using System;
using System.Collections.Generic;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Xunit;

namespace BrireTo.Tests.LDCommon
{
    public class MessengerTests
    {
        private readonly List<string> received = new List<string>();

        private void OnClose(string header)
        {
            received.Add("close:" + header);
        }

        [Fact]
        public void NotifyReachesOnlyTheColleaguesOfThatKey()
        {
            var messenger = new Messenger();
            messenger.Register<string>("Close Active Tab Quietly", OnClose);
            messenger.Register<string>("Update state of Ops buttons", p => received.Add("ops"));
            Tuple<bool, string> status = null;
            messenger.Register<Tuple<bool, string>>("Connection status has changed", p => status = p);

            // Even when passed as object, the string still reaches the string callback.
            messenger.NotifyColleagues("Close Active Tab Quietly", (object)"Meter 1");
            messenger.NotifyColleagues("Connection status has changed", Tuple.Create(true, "831C-1234"));
            // A key with no registrations is ignored and throws nothing.
            messenger.NotifyColleagues("A key nobody registered", "x");

            // Only the close callback ran; the ops callback, registered under another key, was
            // never called.
            Assert.Equal(new[] { "close:Meter 1" }, received);
            Assert.Equal("831C-1234", status.Item2);
        }

        [Fact]
        public void NotifyWithoutParameterAndMismatchedParameter()
        {
            var messenger = new Messenger();
            int validated = 0;
            int? lastIndex = null;
            // When notified with no parameter, a string callback receives null.
            messenger.Register<string>("HVM license has been validated", p => { Assert.Null(p); validated++; });
            messenger.Register<int>("Meant to tell the file lists to refresh", p => lastIndex = p);

            messenger.NotifyColleagues("HVM license has been validated");
            // A value the registered callback cannot take is not delivered to it.
            messenger.NotifyColleagues("Meant to tell the file lists to refresh", "not an index");
            // A matching int sent after the mismatched value arrives as normal.
            messenger.NotifyColleagues("Meant to tell the file lists to refresh", 2);

            // The parameterless notification reached its callback exactly once.
            Assert.Equal(1, validated);
            Assert.Equal(2, lastIndex);
        }

        [Fact]
        public void CallbackExceptionReachesTheSender()
        {
            var messenger = new Messenger();
            messenger.Register("Close the Firmware Upgrade Dialog", delegate (string p) { throw new InvalidOperationException(p); });

            // The callback's exception comes out of NotifyColleagues as its own type with its
            // message intact, not wrapped.
            var ex = Assert.Throws<InvalidOperationException>(() => messenger.NotifyColleagues("Close the Firmware Upgrade Dialog", "boom"));
            Assert.Equal("boom", ex.Message);
        }
    }
}
