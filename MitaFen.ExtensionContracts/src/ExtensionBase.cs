/*
 * Base class that gives each extension lifecycle hook a do-nothing or refusing default, so a
 * subclass overrides only the hooks it needs. InitializeAsync stores the host context before it
 * calls OnInitializeAsync, so Context is already set inside that hook. By default, attaching a
 * view just runs the view-update hook.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace MitaFen.ExtensionContracts;

public abstract class ExtensionBase : IExtension
{
	/// <summary>
	/// Stays null until InitializeAsync runs, even though the type is declared non-nullable.
	/// </summary>
	protected IExtensionContext Context { get; private set; } = null!;

	public async ValueTask InitializeAsync(IExtensionContext context, CancellationToken ct)
	{
		Context = context;
		await OnInitializeAsync(ct);
	}

	protected virtual ValueTask OnInitializeAsync(CancellationToken ct) => ValueTask.CompletedTask;

	public virtual ValueTask<InstanceSeed> CreateInstanceAsync(CreateInstanceRequest request, CancellationToken ct) =>
		ValueTask.FromResult(new InstanceSeed(ExtensionJson.Empty));

	public virtual ValueTask RestoreInstanceAsync(InstanceContext instance, CancellationToken ct) => ValueTask.CompletedTask;

	public virtual ValueTask AttachViewAsync(ViewContext view, CancellationToken ct) => UpdateViewContextAsync(view, ct);

	public virtual ValueTask UpdateViewContextAsync(ViewContext view, CancellationToken ct) => ValueTask.CompletedTask;

	/// <summary>
	/// Reports an unsupported action as a failed result with an error code rather than by throwing.
	/// </summary>
	public virtual ValueTask<ActionResult> InvokeAsync(ActionInvocation action, CancellationToken ct) =>
		ValueTask.FromResult(new ActionResult(false, "unsupported_action"));

	public virtual ValueTask DetachViewAsync(ViewClosed view, CancellationToken ct) => ValueTask.CompletedTask;

	public virtual ValueTask DeleteInstanceAsync(InstanceDeleted instance, CancellationToken ct) => ValueTask.CompletedTask;

	/// <summary>
	/// Succeeds only when no version change is asked for: 3 to 3 returns the data unchanged, while
	/// 2 to 3 fails with migration_not_implemented and still hands back the input data.
	/// </summary>
	public virtual ValueTask<MigrationResult> MigrateAsync(MigrationInput input, CancellationToken ct) =>
		ValueTask.FromResult(new MigrationResult(
			input.FromVersion == input.ToVersion,
			input.Data,
			input.FromVersion == input.ToVersion ? null : "migration_not_implemented"));

	public virtual ValueTask ShutdownAsync(ShutdownReason reason, CancellationToken ct) => ValueTask.CompletedTask;
}
