/*
 * Holds a JavaScript function, run in a page, that finds the product row numbered productNumber
 * among visible explain-action elements. Depending on operation, it either reports whether that
 * product is being explained or checks that one action button can be clicked. Each action belongs
 * to the first visible ancestor that carries exactly one product ordinal. Every return is a JSON
 * string with a result code and a state; a successful click lookup also includes viewport
 * coordinates.
 */
namespace DouyinInteraction.Core.Automation;

/// <summary>
/// The function only reads the page and scrolls. It clicks nothing, so the caller must act on the
/// returned x and y while the page stays scrolled there. productNumber is compared with === against
/// a Number, so it must be passed as a number. For a click lookup, the label is widened to the
/// outermost button-like ancestor with the same text. The result is target_disabled if that element
/// is disabled or has pointer-events none. It is target_obscured if the element at its centre is
/// neither the button nor inside it.
/// </summary>
internal static class ProductActionDom
{
    /// <summary>
    /// An ordinal comes from a positive data-product-number attribute. Otherwise it comes from a
    /// text input inside an index wrapper, or from an input or leaf element lying left of a
    /// thumbnail at least 40px square: its right edge at most 8px past the image's left, with some
    /// vertical overlap. For example, a span reading 3 that ends at x=95 beside an image starting
    /// at x=100 yields 3. Two different ordinals give null. An ancestor whose thumbnails sit on
    /// more than one line (tops 24px or more apart) drops the action. No matching row gives
    /// row_missing; several give row_ambiguous.
    /// </summary>
    internal const string Script = """
({ productNumber, text, operation }) => {
  const normalize = value => (value || '').replace(/\s+/g, '').trim();
  const visible = el => {
    if (!el || !el.isConnected) return false;
    const r = el.getBoundingClientRect(), s = getComputedStyle(el);
    return r.width > 0 && r.height > 0 && s.display !== 'none' &&
      s.visibility !== 'hidden' && Number(s.opacity || '1') > 0;
  };
  const actionTexts = new Set(['讲解', '取消讲解', '讲解中']);
  const selector = 'button,[role="button"],a,div,span';
  const actions = Array.from(document.querySelectorAll(selector)).filter(el =>
    visible(el) && actionTexts.has(normalize(el.textContent)) &&
    !Array.from(el.children).some(child => visible(child) && actionTexts.has(normalize(child.textContent))));
  const numberOf = row => {
    const images = Array.from(row.querySelectorAll('img')).filter(el => {
      const r = el.getBoundingClientRect();
      return visible(el) && r.width >= 40 && r.height >= 40;
    });
    const explicit = row.getAttribute('data-product-number');
    if (explicit && /^[1-9]\d*$/.test(explicit)) return Number(explicit);
    const numbers = new Set();
    // Buyin renders editable ordinals in indexWrapper > input, not textContent.
    for (const input of row.querySelectorAll('input:not([type]),input[type="text"],input[type="number"]')) {
      if (!visible(input) || !/^[1-9]\d*$/.test(input.value.trim())) continue;
      const wrapper = input.closest('[class*="indexWrapper"],[class*="index-wrapper"],[class*="sort-index"],[data-product-number]');
      const rect = input.getBoundingClientRect();
      if ((wrapper && row.contains(wrapper)) || images.some(img => {
        const ir = img.getBoundingClientRect();
        return rect.right <= ir.left + 8 && rect.top < ir.bottom && rect.bottom > ir.top;
      })) numbers.add(Number(input.value));
    }
    for (const el of row.querySelectorAll('span,div,td,[class*="index"],[class*="number"],[class*="order"]')) {
      if (!visible(el) || el.children.length) continue;
      const match = normalize(el.textContent).match(/^(?:序号[:：]?)?([1-9]\d*)(?:号)?$/);
      if (!match) continue;
      const rect = el.getBoundingClientRect();
      // A product ordinal precedes its thumbnail, never a price, stock or sales count.
      if (images.some(img => {
        const ir = img.getBoundingClientRect();
        return rect.right <= ir.left + 8 && rect.top < ir.bottom && rect.bottom > ir.top;
      })) numbers.add(Number(match[1]));
    }
    return numbers.size === 1 ? Array.from(numbers)[0] : null;
  };
  const rows = new Map();
  for (const action of actions) {
    for (let row = action.parentElement; row && row !== document.body; row = row.parentElement) {
      if (!visible(row)) continue;
      const number = numberOf(row);
      if (number == null) continue;
      // Do not promote an unnumbered card into a container spanning several products.
      const imgs = Array.from(row.querySelectorAll('img')).filter(el => {
        const r = el.getBoundingClientRect();
        return visible(el) && r.width >= 40 && r.height >= 40;
      });
      const lines = [];
      for (const img of imgs) {
        const r = img.getBoundingClientRect();
        if (!lines.some(line => Math.abs(line - r.top) < 24)) lines.push(r.top);
      }
      if (lines.length > 1) break;
      if (!rows.has(row)) rows.set(row, { number, actions: [] });
      rows.get(row).actions.push(action);
      break;
    }
  }
  const matches = Array.from(rows.entries()).filter(([, item]) => item.number === productNumber);
  const reply = value => JSON.stringify(value);
  if (matches.length !== 1) return reply({ result: matches.length ? 'row_ambiguous' : 'row_missing', state: 'missing' });
  const [row, item] = matches[0];
  const labels = item.actions.map(el => normalize(el.textContent));
  const state = labels.some(label => label === '取消讲解' || label === '讲解中') ? 'active' : 'idle';
  if (operation === 'state') return reply({ result: 'found', state });
  const label = item.actions.find(el => normalize(el.textContent) === normalize(text));
  if (!label) return reply({ result: 'target_missing', state });
  let button = label;
  for (let parent = label.parentElement; parent && parent !== row; parent = parent.parentElement) {
    if (normalize(parent.textContent) !== normalize(text)) break;
    if (parent.matches('button,[role="button"],a,[class*="btn"],[class*="button"],[class*="operate-area"]')) button = parent;
  }
  if (button.disabled || button.getAttribute('aria-disabled') === 'true' || getComputedStyle(button).pointerEvents === 'none')
    return reply({ result: 'target_disabled', state });
  button.scrollIntoView({ block: 'center', inline: 'center' });
  const r = button.getBoundingClientRect();
  const x = r.left + r.width / 2, y = r.top + r.height / 2;
  const hit = document.elementFromPoint(x, y);
  if (!hit || !(button === hit || button.contains(hit))) return reply({ result: 'target_obscured', state });
  return reply({ result: 'found', state, x, y });
}
""";
}
