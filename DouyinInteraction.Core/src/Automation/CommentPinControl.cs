/*
 * Puts a checkbox, found by its fixed label text near a comment input, into a wanted state by
 * locating it in the page, reading its state and clicking it when needed. SetAsync runs
 * FindControlScript from the input, reads the state with ReadStateScript and refuses disabled
 * controls. It then clicks once and re-locates and re-reads the control until it matches or two
 * seconds pass.
 */
using Microsoft.Playwright;

namespace DouyinInteraction.Core.Automation;

internal static class CommentPinControl
{
    /// <summary>
    /// Walks up to seven ancestors of the input, stopping at the body, and in each looks for a
    /// visible node whose whitespace-free text equals the label string. Nodes inside comment items,
    /// chat lists or chat messages are skipped, so a chat message with that text cannot match. A
    /// match is widened to its label or checkbox wrapper, or to a parent holding exactly one
    /// checkbox, and is returned only if it is or contains a checkbox. Otherwise the search goes
    /// on, ending in null.
    /// </summary>
    internal const string FindControlScript = """
        input => {
          const visible = el => {
            const r = el.getBoundingClientRect(), s = getComputedStyle(el);
            return r.width > 0 && r.height > 0 && s.display !== 'none' && s.visibility !== 'hidden' && Number(s.opacity || '1') > 0;
          };
          const normalize = text => (text || '').replace(/\s+/g, '');
          const selector = 'input[type="checkbox"],[role="checkbox"],.auxo-checkbox,.ant-checkbox';
          for (let scope = input.parentElement, depth = 0; scope && scope !== document.body && depth < 7; scope = scope.parentElement, depth++) {
            for (const node of scope.querySelectorAll('label,span,div,[role="checkbox"]')) {
              if (node.closest('[class*="comment-item"],[class*="chatroom___list"],[data-e2e="chat-message"]')) continue;
              if (!visible(node) || normalize(node.innerText || node.textContent || node.getAttribute('aria-label')) !== '发布后置顶') continue;
              let wrapper = node.closest('label,[role="checkbox"],.auxo-checkbox-wrapper,.ant-checkbox-wrapper');
              if (!wrapper || !scope.contains(wrapper)) wrapper = node;
              if (wrapper.control?.matches('input[type="checkbox"]')) return wrapper;
              if (!wrapper.matches(selector) && !wrapper.querySelector(selector)) {
                const parent = wrapper.parentElement;
                if (parent && parent !== scope && parent.querySelectorAll(selector).length === 1) wrapper = parent;
              }
              if (wrapper.matches(selector) || wrapper.querySelector(selector)) return wrapper;
            }
          }
          return null;
        }
        """;

    /// <summary>
    /// Uses a native checkbox's checked property first, then aria-checked, then checked class
    /// names, and returns unknown when none of these apply.
    /// </summary>
    private const string ReadStateScript = """
        el => {
          const native = el.matches('input[type="checkbox"]') ? el : el.control || el.querySelector('input[type="checkbox"]');
          if (native) return native.checked ? 'checked' : 'unchecked';
          const control = el.matches('[role="checkbox"],.auxo-checkbox,.ant-checkbox') ? el : el.querySelector('[role="checkbox"],.auxo-checkbox,.ant-checkbox');
          const aria = control?.getAttribute('aria-checked');
          if (aria === 'true' || aria === 'false') return aria === 'true' ? 'checked' : 'unchecked';
          if (control?.matches('.auxo-checkbox,.ant-checkbox'))
            return control.matches('.auxo-checkbox-checked,.ant-checkbox-checked') ? 'checked' : 'unchecked';
          return 'unknown';
        }
        """;

    internal static async Task<bool> SetAsync(
        ILocator input,
        bool required,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var handle = await input.EvaluateHandleAsync(
                FindControlScript,
                null,
                new LocatorEvaluateHandleOptions { Timeout = 1_500 })
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var _ = handle;
        // When no control is found, the result is success only when the box was meant to stay
        // unchecked.
        if (handle is not IElementHandle control)
        {
            return !required;
        }

        var expected = required ? "checked" : "unchecked";
        var current = await control.EvaluateAsync<string>(ReadStateScript)
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        if (current == expected)
        {
            return true;
        }
        // An unreadable state is never clicked, because the result of a click could not be
        // checked.
        if (current == "unknown")
        {
            return false;
        }
        if (await control.EvaluateAsync<bool>("""
            el => el.matches('[disabled],[aria-disabled="true"]') || el.control?.disabled ||
              !!el.querySelector('[disabled],[aria-disabled="true"],.auxo-checkbox-disabled,.ant-checkbox-disabled') ||
              getComputedStyle(el).pointerEvents === 'none'
            """).WaitAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        await control.ClickAsync(new ElementHandleClickOptions { Timeout = 1_500 })
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        // Each pass locates the control again before reading it, so a control re-rendered after
        // the click is still read. Passes repeat every 100 ms, and the method returns false once
        // the two-second deadline passes.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(2);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var freshHandle = await input.EvaluateHandleAsync(
                    FindControlScript,
                    null,
                    new LocatorEvaluateHandleOptions { Timeout = 1_500 })
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (freshHandle)
            {
                if (freshHandle is IElementHandle fresh &&
                    await fresh.EvaluateAsync<string>(ReadStateScript)
                        .WaitAsync(cancellationToken)
                        .ConfigureAwait(false) == expected)
                {
                    return true;
                }
            }

            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        return false;
    }
}
