// Helpers of the setup pages: the components answer plain text under /setup/comps/se/<id>/.
function api(id, command) {
	return '/setup/comps/se/' + id + '/' + command;
}
function getText(url) {
	return fetch(url, {cache: 'no-store'}).then(function (r) { return r.text(); });
}
function postText(url, vars) {
	return fetch(url, {method: 'POST', body: new URLSearchParams(vars)}).then(function (r) { return r.text(); });
}
function element(tag, text) {
	var e = document.createElement(tag);
	if (text !== undefined) e.textContent = text;
	return e;
}
function checkbox(checked) {
	var c = element('input');
	c.type = 'checkbox';
	c.checked = checked;
	return c;
}
function cells(tr, items) {
	items.forEach(function (item) {
		var td = element('td');
		if (typeof item == 'string') td.textContent = item; else td.appendChild(item);
		tr.appendChild(td);
	});
	return tr;
}
