/*
	Stand-in for LyteBox v2.02, the lightbox script that PhotoLibrary credits and that no package
	registry serves. A small replacement written from the control's own page, not LyteBox's code:
	an anchor whose rel starts with "lytebox" opens its href over a dimmed page with its title as
	caption, previous and next go through the anchors of the same rel group ("lytebox[photos]"),
	and the close control or a click on the dimmed page closes it. It reads the page's
	fileLoadingImage and fileCloseImage.
*/
(function ()
{
	var group = [], index = 0, overlay, main, image, loading, caption, prevLink, nextLink;

	function build()
	{
		overlay = document.createElement('div');
		overlay.id = 'lbOverlay';
		main = document.createElement('div');
		main.id = 'lbMain';
		main.innerHTML = '<div id="lbImageContainer"><img id="lbLoading" /><img id="lbImage" />' +
			'<a id="prevLink" href="#"></a><a id="nextLink" href="#"></a></div>' +
			'<div id="lbDetails"><span id="lbCaption"></span><a id="lbClose" href="#"><img /></a></div>';
		document.body.appendChild(overlay);
		document.body.appendChild(main);

		image = document.getElementById('lbImage');
		loading = document.getElementById('lbLoading');
		caption = document.getElementById('lbCaption');
		prevLink = document.getElementById('prevLink');
		nextLink = document.getElementById('nextLink');
		loading.src = fileLoadingImage;
		document.querySelector('#lbClose img').src = fileCloseImage;

		overlay.onclick = close;
		document.getElementById('lbClose').onclick = function () { close(); return false; };
		prevLink.onclick = function () { show(index - 1); return false; };
		nextLink.onclick = function () { show(index + 1); return false; };
		image.onload = function () { loading.style.display = 'none'; image.style.display = 'block'; };
	}

	function show(i)
	{
		index = i;
		image.style.display = 'none';
		loading.style.display = 'block';
		image.src = group[i].href;
		caption.textContent = group[i].title;
		prevLink.style.display = i > 0 ? 'block' : 'none';
		nextLink.style.display = i < group.length - 1 ? 'block' : 'none';
		overlay.style.display = main.style.display = 'block';
	}

	function close()
	{
		overlay.style.display = main.style.display = 'none';
	}

	document.addEventListener('click', function (e)
	{
		var anchor = e.target.closest('a[rel^="lytebox"]');
		if (!anchor)
			return;

		e.preventDefault();
		if (!overlay)
			build();

		var rel = anchor.getAttribute('rel');
		group = rel.indexOf('[') > 0 ? Array.prototype.slice.call(document.querySelectorAll('a[rel="' + rel + '"]')) : [anchor];
		show(group.indexOf(anchor));
	});
})();
