/*
 * The rules of Rules.Validate for the web files: an action runs only if it is well formed and,
 * for a click, inside the captured frame.
 */
"use strict";
const KEYS = ["ENTER", "TAB", "ESC", "CTRL+A"];

/** Throws an Error unless the action may run on a frame of width by height pixels. */
function validateAction(a, width, height) {
  const finite = v => typeof v === "number" && Number.isFinite(v);
  const ok = {
    click: () => finite(a.x) && finite(a.y) && a.x >= 0 && a.x < width && a.y >= 0 && a.y < height,
    key: () => KEYS.includes(a.key),
    type: () => typeof a.text === "string" && a.text.length >= 1 && a.text.length <= 2000,
    scroll: () => finite(a.x) && finite(a.y),
    wait: () => Number.isInteger(a.ms) && a.ms >= 1 && a.ms <= 10000,
    done: () => true,
    ask: () => true
  }[a.kind];
  if (!ok) throw new Error(`Action "${a.kind}" is not allowed.`);
  if (!ok()) throw new Error(`Invalid ${a.kind} action.`);
}
