// Process maps on pages. An area that links to another map calls ProcessMap_Open (see Drawer.FixHtml),
// which asks the web service for that map's published image and areas and shows them in place.
function ProcessMap_Open(mapName, layerId, fileName) {
    var url = document.getElementById('ProcessMapScript').src.replace(/ProcessMap\.js.*$/, 'DataService.asmx');
    var name = String(fileName).replace(/&/g, '&amp;').replace(/</g, '&lt;');
    var request = new XMLHttpRequest();
    request.open('POST', url);
    request.setRequestHeader('Content-Type', 'text/xml; charset=utf-8');
    request.setRequestHeader('SOAPAction', '"urn:ProcessMap/GetProcessMapImageData"');
    request.onload = function () {
        var doc = request.responseXML;
        var value = function (tag) { var e = doc && doc.getElementsByTagNameNS('*', tag)[0]; return e ? e.textContent : null; };
        if (request.status != 200 || !value('ImageUrl')) return;
        var image = document.querySelector('img[usemap="#' + mapName + '"]');
        image.src = value('ImageUrl');
        image.alt = value('AltText') || image.alt;
        var map = document.getElementById(mapName);
        var fresh = new DOMParser().parseFromString(value('Html') || '', 'text/html').querySelector('map');
        map.innerHTML = fresh ? fresh.innerHTML : '';
        Array.prototype.forEach.call(map.getElementsByTagName('area'), function (area) {
            var href = area.getAttribute('href') || '';
            if (/^[\w\-.]+\.xml$/i.test(href)) area.setAttribute('href', 'javascript:ProcessMap_Open(\'' + mapName + '\', \'' + layerId + '\', \'' + href + '\')');
        });
    };
    request.send('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
        + '<GetProcessMapImageData xmlns="urn:ProcessMap"><identifier>published__' + name + '</identifier></GetProcessMapImageData></soap:Body></soap:Envelope>');
}
