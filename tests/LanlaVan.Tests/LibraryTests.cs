using System;
using System.Text;
using System.Windows.Forms;
using LanlaVan;
using Xunit;

namespace LanlaVan.Tests
{
    public class LibraryTests : NativeTest
    {
        /// <summary>
        /// Supplies a fixed owner handle for the configuration dialog.
        /// </summary>
        class Window : IWin32Window
        {
            public IntPtr Handle { get { return new IntPtr(0x1234); } }
        }

        [Fact]
        public void LifecycleAndInfo()
        {
            Assert.True(API.LanlaVanIsInitialized());
            // Plain initialization gives MemAccessBuffered, and a second initialize is refused
            // with AlreadyOpen.
            Assert.Equal((uint)API.GlobalPolicy.MemAccessBuffered, API.LanlaVanGetMemoryPolicy());
            Assert.Equal(Result.Generic.AlreadyOpen, API.LanlaVanInitialize());

            API.VersionInfo version;
            Assert.Equal(0u, API.LanlaVanGetVersionInfo(out version));
            Assert.Equal(1u, version.vMajor);
            var copyright = Builder();
            Assert.Equal(0u, API.LanlaVanGetCopyrightInfo(copyright));
            Assert.Contains("stand-in", copyright.ToString());
            Assert.Equal(Result.Generic.Overflow, API.LanlaVanGetCopyrightInfo(new StringBuilder(8)));

            API.LocaleInfo locale;
            Assert.Equal(0u, API.LanlaVanGetLocale(out locale));
            Assert.Equal(0x0409, locale.langID);
            locale.langID = 0x0407;
            Assert.Equal(0u, API.LanlaVanSetLocale(ref locale));
            API.LanlaVanGetLocale(out locale);
            Assert.Equal(0x0407, locale.langID);

            Assert.Equal(API.LogLevel.Error, API.LanlaVanLogGetLevel());
            // SetLevel and LogStop both return the level in force before the call, and after
            // stopping, the level reads as 0.
            Assert.Equal(API.LogLevel.Error, API.LanlaVanLogSetLevel(API.LogLevel.Debug));
            Assert.Equal(API.LogLevel.Debug, API.LanlaVanLogStop());
            Assert.Equal((API.LogLevel)0, API.LanlaVanLogGetLevel());

            Assert.Equal(0u, API.LanlaVanTerminate());
            Assert.False(API.LanlaVanIsInitialized());
            IntPtr hBus;
            // After Terminate, calls that need the library give InvalidState, including a second
            // Terminate, while GetVersionInfo still succeeds.
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanBusGetHandle("SIM1", out hBus));
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanTerminate());
            Assert.Equal(0u, API.LanlaVanGetVersionInfo(out version));

            // InitializeEx sets the memory policy that GetMemoryPolicy then reports.
            Assert.Equal(0u, API.LanlaVanInitializeEx(API.GlobalPolicy.MemAccessDirect));
            Assert.Equal((uint)API.GlobalPolicy.MemAccessDirect, API.LanlaVanGetMemoryPolicy());
        }

        [Fact]
        public void ShowConfigurationUI()
        {
            // Preset to Cancel so that reading OK proves the call wrote the result.
            API.UIResult uiResult = API.UIResult.Cancel;
            Assert.Equal(0u, API.LanlaVanShowConfigurationUI(new Window(), API.UIFlags.ShowModal, out uiResult));
            Assert.Equal(API.UIResult.OK, uiResult);
            API.LanlaVanTerminate();
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanShowConfigurationUI(new Window(), API.UIFlags.ShowModal, out uiResult));
        }

        [Fact]
        public void ResultCodes()
        {
            Assert.True(Result.Succeeded(Result.Success.OK));
            Assert.True(Result.Succeeded(Result.Success.Pending));
            Assert.True(Result.IsPending(Result.Success.Pending));
            Assert.False(Result.IsPending(Result.Success.OK));
            Assert.Equal(Result.Severity.Success, Result.GetSeverity(Result.Success.Pending));

            // Failed is true not only for errors but also for warning and information codes;
            // Pending is a success that IsPending singles out.
            Assert.True(Result.Failed(0x80022001));
            Assert.Equal(Result.Severity.Warning, Result.GetSeverity(0x80022001));
            Assert.Equal(Result.Facility.LanlaVan, Result.GetFacility(0x80022001));
            Assert.Equal(Result.Severity.Information, Result.GetSeverity(0x40000000));
            Assert.True(Result.Failed(0x40000000));

            Assert.True(Result.Failed(Result.Generic.NotFound));
            Assert.Equal(Result.Severity.Error, Result.GetSeverity(Result.Generic.NotFound));
            Assert.Equal(Result.Facility.Generic, Result.GetFacility(Result.Generic.NotFound));
            Assert.Equal(Result.Facility.Lom, Result.GetFacility(0xE0FF0001));
        }

        [Fact]
        public void ErrorMessages()
        {
            var e = new LanlaVanException(Result.LanlaVan.InvalidParamNumber);
            // The message gives the severity, the facility and the text for the code, then the
            // full code in hexadecimal.
            Assert.Equal("Error in LanlaVan: Illegal parameter number. Full error code 0xE0022001", e.Message);
            Assert.Equal(Result.LanlaVan.InvalidParamNumber, e.ErrCode);

            Assert.Equal("Error in generic: The requested object was not found. Full error code 0xE0001007",
                new LanlaVanException(Result.Generic.NotFound).Message);
            Assert.Equal("Warning in LanlaVan: Illegal parameter number. Full error code 0x80022001",
                new LanlaVanException(0x80022001).Message);
            Assert.Equal("Success in generic: The requested operation has been queued for later/asynchronous execution. Full error code 0x20000001",
                new LanlaVanException(Result.Success.Pending).Message);
            // Zero prints as 0x0, without padding.
            Assert.Equal("Success in generic: The requested operation has terminated successfully. Full error code 0x0",
                LanlaVanException.parseErrCode(0));
            // An unknown facility is shown by its masked value, and the text falls back to an
            // unrecognized-code message.
            Assert.Equal("Error in unknown facility 0x00030000: Unrecognized error code 0xE0030099. Full error code 0xE0030099",
                new LanlaVanException(0xE0030099).Message);

            // A message passed to the constructor replaces the generated one, while ErrCode still
            // holds the code.
            var given = new LanlaVanException(Result.Generic.Busy, "busy here");
            Assert.Equal("busy here", given.Message);
            Assert.Equal(Result.Generic.Busy, given.ErrCode);
        }
    }
}
