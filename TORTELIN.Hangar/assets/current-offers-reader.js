// Run by TORTELIN in a hidden RSI page (ReadCurrentOffersSession). It reads the current Warbond offers
// with the page's own RSI session, by the rules of BuyWarbondStore (shop) and BuyCurrentEligibility
// (ccu), and posts back {type: "tortelin-current-offers", requestId, result: {shop, ccu, scope}}.
// A part that fails is {error: message}; the app then keeps that part's saved offers with the error.
(async function () {
  const requestId = __TORTELIN_REQUEST_ID__;
  const catalog = __TORTELIN_CATALOG__;
  const site = 'https://robertsspaceindustries.com';
  const upgradeUrl = site + '/en/pledge/ship-upgrade-ccu';
  const price = value => Number.isInteger(value) && value >= 0 ? value : -1;
  const key = name => String(name || '').trim().toLowerCase().replace('aurora mk i ', 'aurora ');
  const pathOf = value => { try { return new URL(value, site).pathname.toLowerCase(); } catch (e) { return ''; } };
  const within = (value, under) => {
    if (typeof value !== 'string' || !value) return '';
    try {
      const url = new URL(value, site);
      return url.protocol === 'https:' && !url.port && !url.username && (url.hostname === 'robertsspaceindustries.com' || url.hostname.endsWith('.robertsspaceindustries.com')) && url.pathname.toLowerCase().startsWith(under) ? url.href : '';
    } catch (e) { return ''; }
  };

  async function post(path, body) {
    const response = await fetch(site + path, { method: 'POST', credentials: 'include', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
    if (!response.ok) throw new Error('RSI a refusé la lecture des offres (' + response.status + ').');
    return response.json();
  }
  async function query(path, text, variables) {
    const body = await post(path, { query: text, variables: variables || {} });
    if (body.errors || !body.data) throw new Error('RSI n’a pas confirmé la liste des offres.');
    return body.data;
  }

  async function shop() {
    await post('/api/store/setCurrency', { currency: 'EUR' });
    const rules = (await query('/graphql', 'query { store(name: "pledge", browse: true) { extras: browseFilter(type: "pledge_addons") { resources { id } } packages: browseFilter(type: "pledge_package_list") { resources { id } } } }')).store || {};
    const ids = [...new Set([].concat((rules.extras || {}).resources || [], (rules.packages || {}).resources || []).map(item => String(item.id || '')).filter(id => id))];
    if (!ids.length) throw new Error('Les catégories de la boutique RSI sont indisponibles.');
    const search = 'query TORTELINCurrentOffers($query: SearchQuery) { store(name: "pledge", browse: true) { context { pricing { currencyCode exponent taxInclusive } } search(query: $query) { resources { __typename id name title url type media { thumbnail { slideshow storeSmall } } price { amount discounted taxDescription discountDescription } stock { available } ... on TySku { isWarbond isPackage isVip } } } } }';
    const items = [], seen = new Set();
    let pricing = null, complete = false;
    for (let page = 1; page <= 40 && !complete; page++) {
      const store = (await query('/graphql', search, { query: { facets: { ids: ids }, perPage: 100, page: page } })).store || {};
      const context = (store.context || {}).pricing || {};
      if (context.currencyCode !== 'EUR' || context.exponent !== 2 || typeof context.taxInclusive !== 'boolean') throw new Error('RSI n’a pas confirmé les prix en euros.');
      if (pricing && JSON.stringify(pricing) !== JSON.stringify(context)) throw new Error('La tarification RSI a changé pendant la lecture. Réessaie.');
      pricing = context;
      const list = (store.search || {}).resources;
      if (!Array.isArray(list)) throw new Error('La liste RSI est incomplète.');
      let added = 0;
      for (const item of list) if (!seen.has(String(item.id))) { seen.add(String(item.id)); items.push(item); added++; }
      if (list.length < 100) complete = true;
      else if (!added) throw new Error('La pagination RSI n’a pas pu être terminée.');
    }
    if (!complete) throw new Error('La boutique RSI contient trop de pages. La dernière liste est conservée.');
    const amountOf = item => price((item.price || {}).discounted) >= 0 ? price((item.price || {}).discounted) : price((item.price || {}).amount);
    const offers = [];
    for (const item of items.filter(item => item.isWarbond === true && (item.stock || {}).available === true)) {
      const current = amountOf(item), landing = within(item.url, '/pledge/');
      if (current < 0 || !landing) continue;
      let standardPrice = price((item.price || {}).discounted) >= 0 && price((item.price || {}).amount) > current ? price(item.price.amount) : -1;
      let basis = standardPrice > 0 ? 'Remise RSI' : '';
      if (standardPrice < 0) {
        const path = new URL(landing).pathname;
        const standardPath = path.toLowerCase().endsWith('-warbond') ? path.slice(0, -8).toLowerCase() : '';
        const standard = items.find(other => standardPath && pathOf(other.url) === standardPath);
        if (standard && amountOf(standard) > current) { standardPrice = amountOf(standard); basis = 'Écart avec l’édition standard'; }
      }
      const category = /\/(Gear|Add-Ons)\//i.test(landing) ? 'Équipement' : item.isPackage === true ? 'Packs' : 'Vaisseaux';
      offers.push({ id: 'store:' + item.id, name: item.title || '', category: category, image: within(((item.media || {}).thumbnail || {}).slideshow, '/'), price: current, standardPrice: standardPrice, basis: basis, currency: 'EUR', tax: pricing.taxInclusive ? 'TTC' : 'HT', taxDetail: ((item.price || {}).taxDescription || []).join(' · '), url: landing });
    }
    return { updated: new Date().toISOString(), offers: offers, source: site + '/graphql' };
  }

  async function ccu() {
    const upgrades = '/pledge-store/api/upgrade/graphql';
    await post('/api/store/setCurrency', { currency: 'EUR' });
    await post('/api/account/v2/setAuthToken', {});
    await post('/api/ship-upgrades/setContextToken', {});
    const data = await query(upgrades, 'query { app { pricing { currencyCode exponent isTaxInclusive } } ships { id name msrp } from { ships { id } } }');
    const pricing = (data.app || {}).pricing || {}, ships = data.ships, starts = (data.from || {}).ships;
    if (!Array.isArray(ships) || !Array.isArray(starts) || pricing.currencyCode !== 'EUR' || pricing.exponent !== 2 || typeof pricing.isTaxInclusive !== 'boolean') throw new Error('RSI n’a pas confirmé les CCU en euros.');
    const permitted = new Set(starts.map(ship => String(ship.id)));
    const start = ships.filter(ship => permitted.has(String(ship.id)) && price(ship.msrp) > 0).sort((a, b) => a.msrp - b.msrp)[0];
    if (!start || !(Number(start.id) > 0)) throw new Error('Aucun départ de CCU confirmé par RSI.');
    const targets = ((await query(upgrades, 'query { to(from: ' + Number(start.id) + ') { ships { id skus { id title upgradePrice available } } } }')).to || {}).ships;
    if (!Array.isArray(targets)) throw new Error('RSI n’a pas confirmé les destinations des CCU.');
    const offers = [];
    for (const target of targets) {
      const ship = ships.find(item => String(item.id) === String(target.id));
      if (!ship) continue;
      const skus = (target.skus || []).filter(sku => sku.available === true && price(sku.upgradePrice) > 0);
      const standard = skus.filter(sku => /standard/i.test(sku.title || '') && !/warbond/i.test(sku.title || '')).sort((a, b) => a.upgradePrice - b.upgradePrice)[0];
      const art = (Array.isArray(catalog) ? catalog : []).find(item => key(item.name) === key(ship.name)) || {};
      for (const sku of skus.filter(sku => /warbond/i.test(sku.title || ''))) {
        const standardPrice = standard ? standard.upgradePrice : -1;
        offers.push({ id: 'ccu:' + sku.id, name: ship.name || '', title: sku.title || '', category: 'CCU', from: start.name || '', image: within(art.srcLarge, '/'), price: sku.upgradePrice, standardPrice: standardPrice > sku.upgradePrice ? standardPrice : -1, basis: 'Écart avec le même CCU standard', currency: 'EUR', tax: pricing.isTaxInclusive ? 'TTC' : 'HT', url: upgradeUrl });
      }
    }
    return { updated: new Date().toISOString(), offers: offers, source: site + upgrades };
  }

  const part = read => read().catch(error => ({ error: String((error && error.message) || error) }));
  const result = { shop: await part(shop), ccu: await part(ccu), scope: 'EUR' };
  window.chrome.webview.postMessage({ type: 'tortelin-current-offers', requestId: requestId, result: result });
})();
