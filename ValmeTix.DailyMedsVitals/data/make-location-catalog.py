#!/usr/bin/env python3
"""Writes LocationCatalog.tsv.gz, the app's offline town / ZIP directory (WeatherLocationCatalog).

Source: the ZIP table of the npm package zipcodes 8.0.0 (BSD licence):
    npm pack zipcodes@8.0.0 && tar xzf zipcodes-8.0.0.tgz
    python3 make-location-catalog.py package/lib
Rows: S state (centre of its ZIP areas), P place (centre of its ZIP areas), Z ZIP code.
"""
import gzip, json, re, sys
from collections import defaultdict

lib = sys.argv[1]
codes = json.loads(re.match(r"\s*exports\.codes\s*=\s*(\{.*?\});", open(lib + "/codes.js").read(), re.S).group(1))
names = {code: name.title().replace(" Of ", " of ") for name, code in re.findall(r"['\"]([A-Z .]+)['\"]\s*:\s*['\"]([A-Z]{2})['\"]", open(lib + "/states.js").read())}
names.update({"PR": "Puerto Rico", "VI": "U.S. Virgin Islands", "GU": "Guam", "AS": "American Samoa", "MP": "Northern Mariana Islands"})
states, places, zips = defaultdict(list), defaultdict(list), []
for zip_code, item in sorted(codes.items()):
    if item.get("country") != "US" or item.get("state") not in names or not re.fullmatch(r"\d{5}", zip_code):
        continue
    point = (float(item["latitude"]), float(item["longitude"]))
    if abs(point[0]) > 90 or abs(point[1]) > 180 or point == (0.0, 0.0):
        continue
    states[item["state"]].append(point)
    places[(item["state"], item["city"].strip())].append(point)
    zips.append(("Z", item["state"], zip_code, item["city"].strip(), *point))
centre = lambda points: (round(sum(p[0] for p in points) / len(points), 4), round(sum(p[1] for p in points) / len(points), 4))
rows = [("S", s, s, names[s], *centre(p)) for s, p in sorted(states.items())]
rows += [("P", s, "", city, *centre(p)) for (s, city), p in sorted(places.items())]
rows += zips
with gzip.open("LocationCatalog.tsv.gz", "wt", encoding="utf-8", newline="\n") as out:
    out.write("Type\tState\tCode\tName\tLatitude\tLongitude\n")
    for row in rows:
        out.write("\t".join(str(v) for v in row) + "\n")
print(len(rows), "rows")
