/* The page's SVG icons, by name; studio.js puts them into every element with a data-icon. */
var Icons = {
  minimize: '<svg viewBox="0 0 12 12"><path d="M2 6h8"/></svg>',
  maximize: '<svg viewBox="0 0 12 12"><rect x="2" y="2" width="8" height="8"/></svg>',
  restore: '<svg viewBox="0 0 12 12"><rect x="2" y="4" width="6" height="6"/><path d="M4 4V2h6v6H8"/></svg>',
  close: '<svg viewBox="0 0 12 12"><path d="M2 2l8 8M10 2l-8 8"/></svg>',
  crosshair: '<svg viewBox="0 0 16 16"><path d="M8 1v5M8 10v5M1 8h5M10 8h5"/></svg>',
  screen: '<svg viewBox="0 0 16 16"><rect x="1.5" y="2.5" width="13" height="9"/><path d="M5 14h6"/></svg>',
  stats: '<svg viewBox="0 0 16 16"><path d="M2 14V9M6 14V5M10 14V7M14 14V2"/></svg>',
  settings: '<svg viewBox="0 0 16 16"><circle cx="8" cy="8" r="2.5"/><path d="M8 1v2.5M8 12.5V15M1 8h2.5M12.5 8H15"/></svg>'
};
