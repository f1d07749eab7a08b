namespace WebsiteManager;

/// <summary>
/// The scripts the AI fixer runs inside the page through WebView2.
/// Every script re-checks the safety rules before clicking, even if the server missed something,
/// and nothing here stores, posts or transmits a session. The page's own login is used for what it is:
/// the fixer works inside the owner's site exactly as the owner would.
/// </summary>
internal static class FixerScripts
{
    /// <summary>Never do these. Applied to every click.</summary>
    public const string Forbidden = @"delete|remove|trash|destroy|erase|purge|log ?out|sign ?out|deactivate|uninstall|ban\b|empty|ڈیلیٹ|حذف";

    /// <summary>Going to these pages creates a new item, which the assistant never does — no matter which task asked.</summary>
    public const string CreateNew = @"^\W*(add|new|create|write a new)\b|\b(add new|create new|new (page|post|article|item|product|category))\b|post-new|[?&]action=(new|add|create)";

    /// <summary>Saving, publishing and submitting belong to the owner. The assistant stops and shows the form instead.</summary>
    public const string OwnerOnly = @"save|update|publish|submit|approve|reject|send|apply|confirm|post\b|schedule";

    /// <summary>
    /// Snapshot of the editable parts of the current page. Unsaved text is read live (the DOM is asked for its value).
    /// Only text: visible fields, links and buttons. Passwords and hidden fields are skipped.
    /// </summary>
    public const string Snapshot = @"(() => {
  const forbidden = new RegExp('FORBIDDEN', 'i'), ownerOnly = new RegExp('OWNERONLY', 'i'), createNew = new RegExp('CREATENEW', 'i');
  const vis = (el) => !!(el.offsetWidth || el.offsetHeight || el.getClientRects().length) && getComputedStyle(el).visibility !== 'hidden';
  const clean = (s, n) => (s || '').replace(/\s+/g, ' ').trim().slice(0, n);
  let next = 1;
  const tag = (el) => { if (!el.dataset.aiwmId) el.dataset.aiwmId = String(next); next = Math.max(next, +el.dataset.aiwmId) + 1; return +el.dataset.aiwmId; };
  document.querySelectorAll('[data-aiwm-id]').forEach((el) => { next = Math.max(next, +el.dataset.aiwmId + 1); });
  const labelOf = (el) => {
    let t = '';
    if (el.id) { const l = document.querySelector('label[for=""' + CSS.escape(el.id) + '""]'); if (l) t = l.innerText; }
    if (!t) { const l = el.closest('label'); if (l) { const c = l.cloneNode(true); c.querySelectorAll('input,textarea,select').forEach((x) => x.remove()); t = c.innerText; } }
    return clean(t || el.getAttribute('aria-label') || el.placeholder || el.name || el.id, 120);
  };
  const fields = [];
  document.querySelectorAll('input, textarea, select').forEach((el) => {
    const type = (el.type || '').toLowerCase();
    if (['password', 'hidden', 'file', 'submit', 'button', 'reset', 'image', 'checkbox', 'radio'].includes(type)) return;
    if (!vis(el)) return;
    const value = el.tagName === 'SELECT' ? (el.selectedOptions[0] ? el.selectedOptions[0].text : '') : el.value;
    fields.push({ id: tag(el), tag: el.tagName.toLowerCase(), type, name: el.name || '', label: labelOf(el), value: clean(value, 400), length: (el.value || '').length });
  });
  const links = [];
  document.querySelectorAll('a[href]').forEach((a) => {
    if (links.length >= 150 || !vis(a)) return;
    const href = a.href || '';
    if (!/^https?:/i.test(href)) return;
    const text = clean(a.innerText || a.title || a.getAttribute('aria-label'), 80);
    links.push({ id: tag(a), text, href: href.slice(0, 300), blocked: forbidden.test(text + ' ' + href) || createNew.test(text) || createNew.test(href) || undefined });
  });
  const buttons = [];
  document.querySelectorAll('button, input[type=submit], input[type=button], [role=button]').forEach((b) => {
    if (buttons.length >= 50 || !vis(b)) return;
    const text = clean(b.innerText || b.value || b.getAttribute('aria-label') || b.title, 60);
    buttons.push({ id: tag(b), text, owner_only: (forbidden.test(text) || ownerOnly.test(text) || (b.type || '').toLowerCase() === 'submit') || undefined });
  });
  const headings = [...document.querySelectorAll('h1, h2')].filter(vis).slice(0, 10).map((h) => clean(h.innerText, 120));
  const notices = [...document.querySelectorAll('.alert, .notice, .error, .success, [role=alert]')].filter(vis).slice(0, 5).map((n) => clean(n.innerText, 200));
  const h1 = (document.querySelector('h1') || {}).innerText || '';
  const creating = /\b(new|add|create)\b/i.test(document.title + ' ' + h1) || (() => { const m = document.querySelector('input[name=title], input[name=name], input[name=post_title]'); return !!m && !m.value.trim(); })();
  return JSON.stringify({ url: location.href, title: document.title, creating_new_item: creating || undefined, headings, notices, fields: fields.slice(0, 80), links, buttons });
})()";

    /// <summary>Click, with the safety rules re-checked on the live page.</summary>
    public const string Click = @"((id) => {
  const forbidden = new RegExp('FORBIDDEN', 'i'), ownerOnly = new RegExp('OWNERONLY', 'i');
  const el = document.querySelector('[data-aiwm-id=""' + id + '""]');
  if (!el) return 'blocked: this item is no longer on the page';
  const text = (el.innerText || el.value || el.getAttribute('aria-label') || el.title || '') + ' ' + (el.getAttribute('href') || '') + ' ' + (el.name || '') + ' ' + (el.id || '') + ' ' + (el.className || '');
  if (forbidden.test(text)) return 'blocked: deleting or signing out is never done by the assistant';
  if (new RegExp('CREATENEW', 'i').test((el.innerText || '').trim() + ' ' + (el.getAttribute('href') || ''))) return 'blocked: the assistant only edits existing items, it never creates new ones';
  const isLink = el.tagName === 'A';
  if (!isLink && (ownerOnly.test(text) || (el.type || '').toLowerCase() === 'submit')) return 'blocked: saving is done by the owner';
  el.scrollIntoView({ block: 'center' });
  el.click();
  return isLink ? 'navigating' : 'ok';
})(__ID__)";

    /// <summary>Type into a search box and submit it — how the fixer finds an existing page/post without clicking through a list.</summary>
    public const string Search = @"((id, text) => {
  const el = document.querySelector('[data-aiwm-id=""' + id + '""]');
  if (!el || el.tagName !== 'INPUT') return 'blocked: not a search box';
  const hint = (el.type + ' ' + el.name + ' ' + el.id + ' ' + el.placeholder + ' ' + (el.getAttribute('aria-label') || '')).toLowerCase();
  if (!(el.type === 'search' || /^(q|s|k|search|query|keyword|keywords|term)$/.test(el.name || '') || /search|find|filter/.test(hint))) return 'blocked: not a search box';
  Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set.call(el, text);
  el.dispatchEvent(new Event('input', { bubbles: true }));
  el.dispatchEvent(new Event('change', { bubbles: true }));
  if (el.form) { el.form.requestSubmit ? el.form.requestSubmit() : el.form.submit(); return 'navigating'; }
  el.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', code: 'Enter', keyCode: 13, bubbles: true }));
  return 'ok';
})(__ID__, __TEXT__)";

    /// <summary>Look at a field before applying a change. Makes no change; tells the app exactly what the box holds and which item it belongs to.</summary>
    public const string Field = @"((id, pageSlug) => {
  const h1 = (document.querySelector('h1') || {}).innerText || '';
  if (/\b(new|add|create)\b/i.test(document.title + ' ' + h1) || (() => { const m = document.querySelector('input[name=title], input[name=name], input[name=post_title]'); return !!m && !m.value.trim(); })()) return JSON.stringify({ ok: false, why: 'This is a form for creating a new item, not the existing page. Go back and open the existing item.' });
  const slugBox = [...document.querySelectorAll('input[name]')].find((b) => /^(slug|post_name|permalink|url_key|seo_slug)$/i.test(b.name) && b.value.trim());
  if (slugBox) {
    const own = slugBox.value.trim().replace(/^\/+|\/+$/g, '').split('/').pop().toLowerCase();
    if (own !== pageSlug) return JSON.stringify({ ok: false, why: 'This form is for the item ""' + own + '"", not for the task page' + (pageSlug ? ' ""' + pageSlug + '""' : ' (the home page)') + '. Never write into another item. If the task page has no edit form of its own, answer cannot.' });
  }
  const el = document.querySelector('[data-aiwm-id=""' + id + '""]');
  if (!el) return JSON.stringify({ ok: false, why: 'This field is no longer on the page.' });
  const tagName = el.tagName.toLowerCase(), type = (el.type || '').toLowerCase();
  if (!['input', 'textarea'].includes(tagName) || ['password', 'hidden', 'file', 'checkbox', 'radio', 'submit', 'button'].includes(type))
    return JSON.stringify({ ok: false, why: 'Only text boxes can be filled.' });
  el.scrollIntoView({ block: 'center' });
  el.style.outline = '3px solid #f59e0b';
  return JSON.stringify({ ok: true, value: el.value, name: el.name || '', type, max: el.maxLength > 0 ? el.maxLength : null });
})(__ID__, __PAGESLUG__)";

    /// <summary>Set a box's contents from the app — the page's own JavaScript is asked to do it, so the site's own scripts see the change.</summary>
    public const string Fill = @"((id, value) => {
  const el = document.querySelector('[data-aiwm-id=""' + id + '""]');
  if (!el) return 'missing';
  const proto = el.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
  Object.getOwnPropertyDescriptor(proto, 'value').set.call(el, value);
  el.dispatchEvent(new Event('input', { bubbles: true }));
  el.dispatchEvent(new Event('change', { bubbles: true }));
  el.style.outline = '3px solid #16a34a';
  el.scrollIntoView({ block: 'center' });
  return 'ok';
})(__ID__, __VALUE__)";

    /// <summary>Save the form containing a field. Buttons that delete or sign out are never pressed here.</summary>
    public const string SaveForm = @"((id) => {
  const forbidden = new RegExp('FORBIDDEN', 'i');
  const h1 = (document.querySelector('h1') || {}).innerText || '';
  if (/\b(new|add|create)\b/i.test(document.title + ' ' + h1) || (() => { const m = document.querySelector('input[name=title], input[name=name], input[name=post_title]'); return !!m && !m.value.trim(); })()) return 'blocked: this form creates a new item';
  const el = document.querySelector('[data-aiwm-id=""' + id + '""]');
  if (!el || !el.form) return 'no-form';
  const label = (b) => (b.innerText || b.value || b.getAttribute('aria-label') || b.title || '').trim();
  const buttons = [...el.form.querySelectorAll('button, input[type=submit]')]
    .filter((b) => (b.tagName === 'INPUT' || !b.type || b.type.toLowerCase() === 'submit') && !forbidden.test(label(b) + ' ' + (b.name || '') + ' ' + (b.value || '')));
  const btn = buttons.find((b) => /save|update|publish|submit|apply/i.test(label(b))) || buttons[0];
  if (!btn) return 'no-save-button';
  btn.scrollIntoView({ block: 'center' });
  if (el.form.requestSubmit) el.form.requestSubmit(btn); else btn.click();
  return 'saving: ' + label(btn);
})(__ID__)";

    /// <summary>Is this field still what the app changed? Matched by name, not by element — a site's own editor may rebuild the page.</summary>
    public const string ValueByName = @"((name) => {
  const el = document.querySelector('input[name=""' + CSS.escape(name) + '""], textarea[name=""' + CSS.escape(name) + '""]');
  return el ? JSON.stringify({ found: true, value: el.value }) : JSON.stringify({ found: false });
})(__NAME__)";

    /// <summary>
    /// Builds a runnable script in two passes: first the three pattern placeholders, then each
    /// (From, To) pair in the order given. Every To is spliced into the script text exactly as
    /// written, so a caller must pass it already in JavaScript literal form. A value with an
    /// unescaped quote or line break ends the literal early and changes what the script does. All
    /// replacements are ordinal and case-sensitive, and each one replaces every occurrence.
    /// </summary>
    public static string With(string script, params (string From, string To)[] parts)
    {
        // The patterns land inside single-quoted JavaScript strings that are passed to new RegExp,
        // so every backslash is doubled to survive the string literal. For example, \b in
        // Forbidden is written into the script as \\b, the string reads back as \b, and the RegExp
        // sees a word boundary. Left single, '\b' would become a backspace character and '\W' a
        // plain W, and the rules would quietly match different text. None of the patterns contains
        // a single quote; one would close the literal and break the script.
        var s = script
            .Replace("FORBIDDEN", Forbidden.Replace("\\", "\\\\"))
            .Replace("OWNERONLY", OwnerOnly.Replace("\\", "\\\\"))
            .Replace("CREATENEW", CreateNew.Replace("\\", "\\\\"));
        // This runs after the patterns, so text inside a pattern is never taken for a placeholder.
        // Later pairs also see the output of earlier ones: if one To contains another pair's From,
        // that text is replaced too. A placeholder left without a pair stays in the script as a
        // bare name, and running the script then throws instead of returning a status.
        foreach (var (from, to) in parts) s = s.Replace(from, to);
        // The result is plain text, and nothing here checks that it parses. Each script is an
        // immediately invoked arrow function, and its return value is the script's result. That
        // value is a status string, or JSON for Snapshot, Field and ValueByName.
        return s;
    }
}
