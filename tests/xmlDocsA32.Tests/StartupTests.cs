/*
 * Checks the module's ready state and lock, that a domain unload runs exit handling and releases
 * the lock, and that a method token resolves to a callable pointer.
 */
using System;
using Xunit;

public class StartupTests
{
	[Fact]
	public void StartsAndUnloads()
	{
		Assert.True(Module1.IsModuleReady());
		Assert.False(Module1.NeedsInitialization());
		Assert.True(Module1.HasLock());
		Assert.True(Module1.TryEnterLock());
		Assert.True(Module1.TryExitLock());

		Module1.OnDomainUnload(null, EventArgs.Empty);

		Assert.Equal(1, Module1.exitCalled);
		Assert.Equal(0u, Module1.exitListSize);
		Assert.Equal(0u, Module1.__exit_list_size_app_domain);
		Assert.False(Module1.HasLock());
		Assert.False(Module1.TryEnterLock());
		Assert.False(Module1.processStarted);

		Module1.ResetProcessInitState();
		Assert.True(Module1.NeedsInitialization());
	}

	[Fact]
	public unsafe void ResolvesMethodToken()
	{
		// GetLibVersion's metadata token is passed as though it were a pointer; called, the
		// resolved function must return 8.
		int token = ((Func<int>)Module1.GetLibVersion).Method.MetadataToken;
		delegate*<void*> method = Module1.ResolveMethod((delegate*<void*>)token);
		Assert.Equal(8, ((delegate*<int>)method)());
	}
}
